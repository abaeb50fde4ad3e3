/*
 * Runs a tray-resident window that keeps one PrinterWorker per enabled printer in the loaded
 * AppConfig, stored in _workers by printer id. Each job a worker raises is sent to that printer's
 * physical spooler queue on a thread-pool task. Worker events arrive off the UI thread, so logging
 * and state updates are marshalled back with BeginInvoke before they touch the ListViews. The Load
 * handler does the startup in order: it loads the config, fills the printer list and starts the
 * workers, then subscribes to power and network changes that force reconnects and starts a
 * 3-second timer that rewrites each row's state. Add, edit and delete save the config immediately
 * and stop or start only the affected worker, while pause and exit stop every worker.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using WelmeVik.PrintQueue.Agent.Config;

namespace WelmeVik.PrintQueue.Agent
{
    public class MainForm : Form
    {
        /// <summary>
        /// Owns the timer, tray icon and tray menu, so Dispose releases them together with the
        /// form.
        /// </summary>
        private IContainer components;

        // Controles principales
        private TabControl tabControl;
        private TabPage tabPageConfiguracion;
        private TabPage tabPageImpresoras;
        private TabPage tabPageLog;
        private Label lblConfigInfo;
        private PictureBox picLogo;

        // Tab Impresoras
        private ListView listImpresoras;
        private ColumnHeader colImprNombre;
        private ColumnHeader colImprId;
        private ColumnHeader colImprUrl;
        private ColumnHeader colImprEstado;
        private ColumnHeader colImprFisica;
        private FlowLayoutPanel panelImpresorasButtons;
        private Button btnImprAgregar;
        private Button btnImprEditar;
        private Button btnImprProbar;
        private Button btnImprEliminar;

        // Tab Log
        private FlowLayoutPanel panelLogButtons;
        private Label lblLogFiltro;
        private ComboBox cmbLogFiltro;
        private Button btnLogLimpiar;
        private ListView listLog;
        private ColumnHeader colLogFecha;
        private ColumnHeader colLogImpresora;
        private ColumnHeader colLogNivel;
        private ColumnHeader colLogMensaje;

        private StatusStrip statusStrip;
        private ToolStripStatusLabel statusLabel;

        private NotifyIcon notifyIcon;
        private ContextMenuStrip trayMenu;
        private ToolStripMenuItem trayMenuShow;
        private ToolStripMenuItem trayMenuPause;
        private ToolStripSeparator trayMenuSeparator;
        private ToolStripMenuItem trayMenuExit;

        /// <summary>
        /// Ticks every 3000 ms once Load starts it, and each tick rewrites the state column from
        /// the running workers.
        /// </summary>
        private Timer timerEstado;

        // Estado
        private AppConfig _config = new AppConfig();
        /// <summary>
        /// Running workers keyed by PrinterConfig.Id. A printer with no URL or an undecryptable
        /// password never gets an entry, so this can hold fewer entries than there are enabled
        /// printers.
        /// </summary>
        private readonly Dictionary<string, PrinterWorker> _workers = new Dictionary<string, PrinterWorker>();
        /// <summary>
        /// Makes the minimize-to-tray balloon appear only the first time the window is hidden.
        /// </summary>
        private bool _closeConfirmShown;
        /// <summary>
        /// Set only by ExitApplication, so that FormClosing stops turning a close into a hide.
        /// </summary>
        private bool _exitRequested;
        /// <summary>
        /// While true, StartAllWorkers returns at once and the add and edit handlers skip starting
        /// workers.
        /// </summary>
        private bool _paused;
        /// <summary>
        /// Time of the last accepted forced reconnect. MinValue lets the first event pass the
        /// 5-second debounce.
        /// </summary>
        private DateTime _lastForcedReconnectUtc = DateTime.MinValue;
        private readonly List<ListViewItem> _logItems = new List<ListViewItem>(); // todas, también las que oculta el filtro
        /// <summary>
        /// Cap applied both to _logItems and to the visible list; the oldest entry is dropped
        /// first.
        /// </summary>
        private const int MAX_LOG_ITEMS = 2000;

        /// <summary>
        /// Builds the controls, loads the embedded images and wires the handlers. No worker starts
        /// here; that waits for Load, after the config has been read.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            LoadAppIcon();
            LoadLogo();

            FormClosing += MainForm_FormClosing;
            Load += MainForm_Load;

            notifyIcon.DoubleClick += (s, e) => ShowFromTray();
            trayMenuShow.Click += (s, e) => ShowFromTray();
            trayMenuExit.Click += (s, e) => ExitApplication();
            trayMenuPause.Click += TrayMenuPause_Click;

            // Clearing needs both handlers: listLog holds only filtered items while _logItems
            // holds everything, so clearing only the view would let the next filter change bring
            // old entries back.
            btnLogLimpiar.Click += (s, e) => listLog.Items.Clear();
            btnLogLimpiar.Click += (s, e) => _logItems.Clear();
            cmbLogFiltro.SelectedIndexChanged += CmbLogFiltro_SelectedIndexChanged;
            btnImprAgregar.Click += BtnImprAgregar_Click;
            btnImprEditar.Click += BtnImprEditar_Click;
            btnImprEliminar.Click += BtnImprEliminar_Click;
            btnImprProbar.Click += BtnImprProbar_Click;
        }

        /// <summary>
        /// Order matters here. The config loads first so the list and the workers see the saved
        /// printers, and the list is filled before the workers start so StartWorker's
        /// UpdatePrinterStatus finds the rows it marks "Sin URL" or "Sin contraseña".
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            _config = ConfigService.Load();
            RefreshPrintersListView();
            StartAllWorkers();
            // These are static events that outlive the form; ExitApplication unsubscribes both.
            SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
            NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;

            // A Windows Forms timer ticks on the UI thread, so the handler calls
            // RefreshWorkerStates directly without marshalling.
            timerEstado.Tick += (s, ev) => RefreshWorkerStates();
            timerEstado.Start();
        }

        /// <summary>
        /// Only a resume from suspension triggers reconnects; other power modes are ignored. The
        /// work is posted with BeginInvoke because _workers and the log controls belong to the
        /// form's thread.
        /// </summary>
        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode != PowerModes.Resume) return;
            BeginInvoke((Action)(() =>
            {
                AppendLog("Sistema", LogLevel.Info, "La computadora despertó de suspensión: se reabren las conexiones.");
                ForceReconnectAll("la computadora despertó de suspensión");
            }));
        }

        /// <summary>
        /// Fires on any address change on any adapter. Posting through BeginInvoke keeps _workers
        /// and _lastForcedReconnectUtc touched only on the UI thread.
        /// </summary>
        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            BeginInvoke((Action)(() =>
            {
                AppendLog("Sistema", LogLevel.Info, "Cambió la configuración de red: se reabren las conexiones.");
                ForceReconnectAll("cambió la red");
            }));
        }

        /// <summary>
        /// Both system-event handlers write their log line before reaching this check, so debounced
        /// events still appear in the log. Example: events at 0s, 2s and 6s reconnect at 0s, skip
        /// at 2s (2 &lt; 5), and reconnect again at 6s, because only the accepted event at 0s moved
        /// the timestamp.
        /// </summary>
        private void ForceReconnectAll(string motivo)
        {
            // Debounce: estos eventos del sistema pueden dispararse en ráfaga.
            if ((DateTime.UtcNow - _lastForcedReconnectUtc).TotalSeconds < 5) return;
            _lastForcedReconnectUtc = DateTime.UtcNow;
            foreach (KeyValuePair<string, PrinterWorker> kvp in _workers)
                kvp.Value.ForceReconnect(motivo);
        }

        /// <summary>
        /// A missing resource leaves the PictureBox empty instead of failing.
        /// </summary>
        private void LoadLogo()
        {
            var asm = Assembly.GetExecutingAssembly();
            using (var stream = asm.GetManifestResourceStream("WelmeVik.PrintQueue.Agent.Assets.LOGOSIRETT.png"))
            {
                if (stream != null)
                    picLogo.Image = Image.FromStream(stream);
            }
        }

        /// <summary>
        /// The same Icon instance is shared by the window and the tray icon.
        /// </summary>
        private void LoadAppIcon()
        {
            var asm = Assembly.GetExecutingAssembly();
            const string resName = "WelmeVik.PrintQueue.Agent.Assets.app.ico";
            using (var stream = asm.GetManifestResourceStream(resName))
            {
                if (stream != null)
                {
                    var icon = new Icon(stream);
                    Icon = icon;
                    notifyIcon.Icon = icon;
                }
                else
                {
                    // Fallback obligatorio: NotifyIcon necesita un Icon, no puede quedar vacío.
                    Icon = SystemIcons.Application;
                    notifyIcon.Icon = SystemIcons.Application;
                }
            }
        }

        // ---------------------------------------------------------------
        //  Workers: uno por impresora configurada
        // ---------------------------------------------------------------
        private void StartAllWorkers()
        {
            // Every start path that goes through this method, including RestartAllWorkers, is
            // blocked while paused.
            if (_paused) return;

            // Disabled printers are skipped here, and StartWorker's own checks can skip enabled
            // ones too, which is why the label counts _workers rather than Printers. Example:
            // three enabled printers, one without a URL, give "Ejecutando (2 impresoras)".
            foreach (PrinterConfig printer in _config.Printers)
            {
                if (!printer.Enabled) continue;
                StartWorker(printer);
            }

            // Una impresora sin URL no arranca su worker (queda registrada solo con el aviso
            // de su Log), así que el contador hay que mantenerlo en sincronía.
            statusLabel.Text = _workers.Count > 0
                ? $"Ejecutando ({_workers.Count} impresora{(_workers.Count == 1 ? "" : "s")})"
                : "Listo (sin impresoras)";
        }

        /// <summary>
        /// Runs once per id: a worker already running is left as it is, so calling StartAllWorkers
        /// twice creates no duplicates.
        /// </summary>
        private void StartWorker(PrinterConfig printer)
        {
            if (_workers.ContainsKey(printer.Id)) return;

            // Checked before decryption, so when both the URL and the password are missing the URL
            // is the cause that gets reported.
            if (string.IsNullOrWhiteSpace(printer.BaseUrl))
            {
                AppendLog(printer.Name, LogLevel.Warning, "La impresora no tiene URL de WelmeVik configurada. Edítela para asignarla.");
                UpdatePrinterStatus(printer.Id, "Sin URL");
                return;
            }

            // A null or empty result counts as failure, so an empty stored password also ends
            // here.
            var passwd = ConfigService.UnprotectPassword(printer.ProtectedPasswd);
            if (string.IsNullOrEmpty(passwd))
            {
                AppendLog(printer.Name, LogLevel.Error, "No se pudo descifrar la contraseña. Edite la impresora e ingrésela de nuevo.");
                UpdatePrinterStatus(printer.Id, "Sin contraseña");
                return;
            }

            // Handlers are attached before Start, so events raised while the worker starts still
            // reach the form.
            var worker = new PrinterWorker(printer.Name, printer.BaseUrl, printer.Id, passwd);
            worker.Log += Worker_Log;
            worker.JobReceived += Worker_JobReceived;
            worker.Start();
            // Stored only after Start returns; if Start throws, no entry is added.
            _workers[printer.Id] = worker;
        }

        /// <summary>
        /// Iterates without removing entries and clears the map afterwards, because removing inside
        /// the foreach would invalidate the enumerator.
        /// </summary>
        private void StopAllWorkers()
        {
            foreach (KeyValuePair<string, PrinterWorker> kvp in _workers)
            {
                kvp.Value.Stop();
                kvp.Value.Log -= Worker_Log;
                kvp.Value.JobReceived -= Worker_JobReceived;
            }
            _workers.Clear();
        }

        /// <summary>
        /// Does nothing for an id without a running worker, which covers printers that never
        /// started.
        /// </summary>
        private void StopWorker(string printerId)
        {
            PrinterWorker worker;
            if (!_workers.TryGetValue(printerId, out worker)) return;
            worker.Stop();
            worker.Log -= Worker_Log;
            worker.JobReceived -= Worker_JobReceived;
            _workers.Remove(printerId);
        }

        /// <summary>
        /// While paused, only the stop half takes effect and no worker comes back.
        /// </summary>
        private void RestartAllWorkers()
        {
            StopAllWorkers();
            StartAllWorkers();
        }

        /// <summary>
        /// Runs on the worker's thread. A sender that is not a PrinterWorker is still logged, under
        /// "-", but skips the state refresh because it has no id.
        /// </summary>
        private void Worker_Log(object sender, WorkerLogEventArgs e)
        {
            PrinterWorker worker = sender as PrinterWorker;
            string printerName = worker?.DisplayName ?? "-";
            string printerId = worker?.PrinterId ?? "";

            AppendLogOnUiThread(printerName, e.Level, e.Message);
            if (!string.IsNullOrEmpty(printerId))
                RefreshWorkerStatesOnUiThread();
        }

        private void Worker_JobReceived(object sender, JobReceivedEventArgs e)
        {
            // Events from anything other than a PrinterWorker are dropped without logging.
            PrinterWorker worker = sender as PrinterWorker;
            if (worker == null) return;

            // El worker solo conoce su id: hay que resolvérselo a la config para saber a qué impresora
            // física va asociada.
            PrinterConfig printer = _config.Printers.FirstOrDefault(p => p.Id == worker.PrinterId);
            if (printer == null)
            {
                AppendLogOnUiThread(worker.DisplayName, LogLevel.Error,
                    $"Job #{e.QueueId} recibido pero no hay config de impresora con id '{worker.PrinterId}'.");
                return;
            }

            // The job is logged and dropped, not kept, so it is not printed later when a physical
            // printer is assigned.
            if (string.IsNullOrWhiteSpace(printer.PhysicalPrinter))
            {
                AppendLogOnUiThread(printer.Name, LogLevel.Error,
                    $"Job #{e.QueueId} descartado: no hay impresora física asignada. Edite la impresora para asignarla.");
                return;
            }

            // Spooling runs on the thread pool so a slow printer does not hold the worker's event
            // thread. Each job gets its own task, so jobs for one printer can be in flight at the
            // same time.
            Task.Run(() => SendJobToSpooler(printer, e));
        }

        /// <summary>
        /// Catches every exception, so a failed print only produces an Error log line and nothing
        /// escapes the pool task.
        /// </summary>
        private void SendJobToSpooler(PrinterConfig printer, JobReceivedEventArgs e)
        {
            try
            {
                RawPrinterHelper.SendBytesToPrinter(printer.PhysicalPrinter, e.Data, $"WelmeVik #{e.QueueId} {e.Name}");
                AppendLogOnUiThread(printer.Name, LogLevel.Info,
                    $"Job #{e.QueueId} \"{e.Name}\" enviado a '{printer.PhysicalPrinter}' ({e.Data.Length} bytes).");
            }
            catch (Exception ex)
            {
                AppendLogOnUiThread(printer.Name, LogLevel.Error,
                    $"Fallo imprimiendo job #{e.QueueId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Goes through the marshalling path too, so calling it from a non-UI thread also works.
        /// </summary>
        private void AppendLog(string printerName, LogLevel level, string message)
        {
            AppendLogOnUiThread(printerName, level, message);
        }

        /// <summary>
        /// Re-posts itself to listLog's thread when called from elsewhere, so item creation and
        /// both collections are touched only on the UI thread. The timestamp is taken when the
        /// posted call runs, not when the event was raised.
        /// </summary>
        private void AppendLogOnUiThread(string printerName, LogLevel level, string message)
        {
            if (listLog.InvokeRequired)
            {
                listLog.BeginInvoke((Action)(() => AppendLogOnUiThread(printerName, level, message)));
                return;
            }

            // Subitems follow the column order Fecha, Impresora, Nivel, Mensaje; LogFilterMatches
            // reads index 2.
            var item = new ListViewItem(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            item.SubItems.Add(printerName);
            item.SubItems.Add(level.ToString());
            item.SubItems.Add(message);

            // Info keeps the default text color.
            switch (level)
            {
                case LogLevel.Warning: item.ForeColor = Color.DarkGoldenrod; break;
                case LogLevel.Error: item.ForeColor = Color.Firebrick; break;
            }

            // Every entry enters _logItems whatever the filter shows. Example: the 2001st entry
            // makes the count 2001, so the oldest item is removed from the view (no effect if the
            // filter hid it) and from the list, leaving 2000.
            _logItems.Add(item);
            if (_logItems.Count > MAX_LOG_ITEMS)
            {
                listLog.Items.Remove(_logItems[0]);
                _logItems.RemoveAt(0);
            }
            // Entries hidden by the filter stop here, so they do not scroll the view.
            if (!LogFilterMatches(item)) return;

            listLog.Items.Add(item);
            // Second cap, on the visible list only; because that list holds a subset of _logItems,
            // it normally stays within the limit already.
            while (listLog.Items.Count > MAX_LOG_ITEMS)
                listLog.Items.RemoveAt(0);
            item.EnsureVisible();
        }

        /// <summary>
        /// Rebuilds the visible list from the full history. BeginUpdate and EndUpdate avoid one
        /// repaint per item when up to 2000 items are added.
        /// </summary>
        private void CmbLogFiltro_SelectedIndexChanged(object sender, EventArgs e)
        {
            listLog.BeginUpdate();
            listLog.Items.Clear();
            listLog.Items.AddRange(_logItems.Where(LogFilterMatches).ToArray());
            listLog.EndUpdate();
        }

        /// <summary>
        /// Comparing with the combo text works because its entries Info, Warning and Error match
        /// the LogLevel names that ToString writes into subitem 2.
        /// </summary>
        private bool LogFilterMatches(ListViewItem item)
        {
            // "Todo" (índice 0) muestra todas; si no, solo las del nivel elegido.
            return cmbLogFiltro.SelectedIndex <= 0 || item.SubItems[2].Text == cmbLogFiltro.Text;
        }

        // ---------------------------------------------------------------
        //  Tab Impresoras: CRUD
        // ---------------------------------------------------------------
        private void RefreshPrintersListView()
        {
            // Rebuilds every row and so resets the state column. Enabled printers show "Detenido"
            // until the next timer tick or worker log line rewrites it.
            listImpresoras.Items.Clear();
            foreach (PrinterConfig p in _config.Printers)
            {
                // The Tag carries the id used by UpdatePrinterStatus and GetSelectedPrinter, so
                // rows are matched by id and never by the displayed name.
                var item = new ListViewItem(p.Name) { Tag = p.Id };
                item.SubItems.Add(p.Id);
                item.SubItems.Add(string.IsNullOrEmpty(p.BaseUrl) ? "(no asignada)" : p.BaseUrl);
                item.SubItems.Add(p.Enabled ? "Detenido" : "Deshabilitado");
                item.SubItems.Add(string.IsNullOrEmpty(p.PhysicalPrinter) ? "(no asignada)" : p.PhysicalPrinter);
                listImpresoras.Items.Add(item);
            }
        }

        /// <summary>
        /// Reached from worker threads through Worker_Log; the refresh then covers every printer,
        /// not only the one that logged.
        /// </summary>
        private void RefreshWorkerStatesOnUiThread()
        {
            if (listImpresoras.InvokeRequired)
            {
                listImpresoras.BeginInvoke((Action)RefreshWorkerStates);
                return;
            }
            RefreshWorkerStates();
        }

        /// <summary>
        /// Printers without a running worker are skipped, so their rows keep whatever text they
        /// had, such as "Sin URL", "Pausado" or "Deshabilitado". Example: Conectado with an age of
        /// 12 shows "Conectado · señal hace 12s", and a negative age shows only "Conectado".
        /// </summary>
        private void RefreshWorkerStates()
        {
            foreach (PrinterConfig printer in _config.Printers)
            {
                PrinterWorker worker;
                if (!_workers.TryGetValue(printer.Id, out worker)) continue;

                int age = worker.SecondsSinceLastSignal();
                string estado;
                switch (worker.State)
                {
                    case WorkerState.Conectado:
                        estado = age >= 0 ? $"Conectado · señal hace {age}s" : "Conectado";
                        break;
                    case WorkerState.Reconectando: estado = "Reconectando..."; break;
                    case WorkerState.SinConexion: estado = "Sin conexión"; break;
                    case WorkerState.Iniciando: estado = "Iniciando..."; break;
                    default: estado = "Detenido"; break;
                }

                UpdatePrinterStatus(printer.Id, estado);
            }
        }

        private void UpdatePrinterStatusOnUiThread(string printerId, string estado)
        {
            if (listImpresoras.InvokeRequired)
            {
                listImpresoras.BeginInvoke((Action)(() => UpdatePrinterStatusOnUiThread(printerId, estado)));
                return;
            }
            UpdatePrinterStatus(printerId, estado);
        }

        /// <summary>
        /// Linear search by Tag. Subitem 3 is the Estado column, and the first matching row ends
        /// the search whether or not it has that many subitems.
        /// </summary>
        private void UpdatePrinterStatus(string printerId, string estado)
        {
            foreach (ListViewItem item in listImpresoras.Items)
            {
                if (item.Tag as string != printerId) continue;
                if (item.SubItems.Count < 4) break;
                item.SubItems[3].Text = estado;
                break;
            }
        }

        /// <summary>
        /// Only the first selected row counts. Returns null when nothing is selected, the row has
        /// no id, or the id is no longer in the config.
        /// </summary>
        private PrinterConfig GetSelectedPrinter()
        {
            if (listImpresoras.SelectedItems.Count == 0) return null;
            string id = listImpresoras.SelectedItems[0].Tag as string;
            if (string.IsNullOrEmpty(id)) return null;
            return _config.Printers.FirstOrDefault(p => p.Id == id);
        }

        /// <summary>
        /// The dialog starts from a fresh PrinterConfig and an empty password.
        /// </summary>
        private void BtnImprAgregar_Click(object sender, EventArgs e)
        {
            using (var dlg = new PrinterEditForm(new PrinterConfig(), "", false))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // A duplicate id throws away everything entered in the dialog, and nothing is
                // saved.
                if (_config.Printers.Any(p => p.Id == dlg.Result.Id))
                {
                    MessageBox.Show(this, $"Ya existe una impresora con el ID '{dlg.Result.Id}'.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // The plain password from the dialog is encrypted before the printer is added and
                // the config saved.
                dlg.Result.ProtectedPasswd = ConfigService.ProtectPassword(dlg.ResultPasswd);
                _config.Printers.Add(dlg.Result);
                ConfigService.Save(_config);
                RefreshPrintersListView();
                // While paused the printer is only saved; resuming starts it through
                // StartAllWorkers.
                if (!_paused) StartWorker(dlg.Result);
                AppendLog(dlg.Result.Name, LogLevel.Info, "Impresora agregada.");
            }
        }

        private void BtnImprEditar_Click(object sender, EventArgs e)
        {
            PrinterConfig sel = GetSelectedPrinter();
            if (sel == null)
            {
                MessageBox.Show(this, "Seleccione una impresora primero.", "Editar", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Decrypted only to prefill the dialog.
            var pwd = ConfigService.UnprotectPassword(sel.ProtectedPasswd);
            using (var dlg = new PrinterEditForm(sel, pwd, isEdit: true))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Keeping the same id is allowed; only a change to an id that another printer
                // already uses is rejected.
                if (dlg.Result.Id != sel.Id && _config.Printers.Any(p => p.Id == dlg.Result.Id))
                {
                    MessageBox.Show(this, $"Ya existe otra impresora con el ID '{dlg.Result.Id}'.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // The worker is stopped under the old id before the id is overwritten. After the
                // change it could no longer be found in _workers and would keep running.
                StopWorker(sel.Id);
                // Fields are copied onto the existing object instead of replacing it, so its place
                // in Printers and its Enabled flag are kept.
                sel.Name = dlg.Result.Name;
                sel.Id = dlg.Result.Id;
                sel.BaseUrl = dlg.Result.BaseUrl;
                sel.PhysicalPrinter = dlg.Result.PhysicalPrinter;
                sel.ProtectedPasswd = ConfigService.ProtectPassword(dlg.ResultPasswd);
                ConfigService.Save(_config);
                RefreshPrintersListView();
                // Disabled or paused printers are saved without starting a worker.
                if (!_paused && sel.Enabled) StartWorker(sel);
                AppendLog(sel.Name, LogLevel.Info, "Impresora actualizada.");
            }
        }

        private void BtnImprEliminar_Click(object sender, EventArgs e)
        {
            PrinterConfig sel = GetSelectedPrinter();
            if (sel == null)
            {
                MessageBox.Show(this, "Seleccione una impresora primero.", "Eliminar", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show(this, $"¿Eliminar la impresora '{sel.Name}'?",
                    "Confirmar eliminación", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // Stopped before removal so no more jobs arrive for an id that Worker_JobReceived
            // could no longer resolve.
            StopWorker(sel.Id);
            _config.Printers.Remove(sel);
            ConfigService.Save(_config);
            RefreshPrintersListView();
            // sel stays usable after removal, so its name can still be logged.
            AppendLog(sel.Name, LogLevel.Info, "Impresora eliminada.");
        }

        /// <summary>
        /// Runs on the UI thread and blocks it while the bytes are sent. It needs only the physical
        /// printer name, so it also works while paused or when the printer has no worker.
        /// </summary>
        private void BtnImprProbar_Click(object sender, EventArgs e)
        {
            PrinterConfig sel = GetSelectedPrinter();
            if (sel == null)
            {
                MessageBox.Show(this, "Seleccione una impresora primero.", "Probar", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (string.IsNullOrWhiteSpace(sel.PhysicalPrinter))
            {
                MessageBox.Show(this, "La impresora no tiene asignada una impresora física. Edítela para asignarla.", "Probar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var data = BuildTestTicketEscPos(sel);
            try
            {
                RawPrinterHelper.SendBytesToPrinter(sel.PhysicalPrinter, data, "WelmeVik Test");
                AppendLog(sel.Name, LogLevel.Info, $"Ticket de prueba enviado a '{sel.PhysicalPrinter}' ({data.Length} bytes).");
            }
            catch (Exception ex)
            {
                AppendLog(sel.Name, LogLevel.Error, "Fallo en ticket de prueba: " + ex.Message);
                MessageBox.Show(this, "No se pudo imprimir el ticket de prueba:\n\n" + ex.Message,
                    "Probar", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds the whole ticket in memory and returns it as one array, so it reaches the printer
        /// as a single raw job through the same spooler call used for queued jobs.
        /// </summary>
        private static byte[] BuildTestTicketEscPos(PrinterConfig printer)
        {
            // Primitivas ESC/POS universales (toda impresora térmica de ticket las entiende):
            //   ESC @  inicializar, ESC ! n texto grande.
            //   Partial cut: GS V 66 00.
            var ms = new MemoryStream();
            ms.WriteByte(0x1B); ms.WriteByte(0x40);                 // init
            ms.WriteByte(0x1B); ms.WriteByte(0x21); ms.WriteByte(0x30); // double-height + double-width
            WriteLine(ms, "PRUEBA DE IMPRESION");
            ms.WriteByte(0x1B); ms.WriteByte(0x21); ms.WriteByte(0x00); // reset
            WriteLine(ms, "PrintQUEUE - WelmeVik");
            WriteLine(ms, "Impresora: " + printer.Name);
            WriteLine(ms, "ID WelmeVik: " + printer.Id);
            WriteLine(ms, "Driver:    " + printer.PhysicalPrinter);
            WriteLine(ms, $"Fecha:     {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            WriteLine(ms, "");
            WriteLine(ms, "Si ve este ticket, la impresora");
            WriteLine(ms, "esta correctamente configurada.");
            WriteLine(ms, "");
            WriteLine(ms, "");
            WriteLine(ms, "");
            ms.WriteByte(0x1D); ms.WriteByte(0x56); ms.WriteByte(0x42); ms.WriteByte(0x00); // cut
            return ms.ToArray();
        }

        /// <summary>
        /// Characters outside ASCII that the replacements do not cover, such as ü or ç, become '?'
        /// under Encoding.ASCII. Each line ends with a bare LF.
        /// </summary>
        private static void WriteLine(MemoryStream ms, string text)
        {
            // ASCII-safe: las impresoras térmicas viejas sufren con acentos en code pages CP850.
            // Degradamos los caracteres problemáticos a su equivalente ASCII.
            string asciiSafe = text
                .Replace('á', 'a').Replace('é', 'e').Replace('í', 'i').Replace('ó', 'o').Replace('ú', 'u')
                .Replace('Á', 'A').Replace('É', 'E').Replace('Í', 'I').Replace('Ó', 'O').Replace('Ú', 'U')
                .Replace('ñ', 'n').Replace('Ñ', 'N');
            byte[] bytes = Encoding.ASCII.GetBytes(asciiSafe + "\n");
            ms.Write(bytes, 0, bytes.Length);
        }

        // ---------------------------------------------------------------
        //  System tray
        // ---------------------------------------------------------------
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Once ExitApplication has set the flag, every close goes through.
            if (_exitRequested) return;
            // Only a close by the user becomes a hide. Shutdown, task-manager and Application.Exit
            // closes pass through normally.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                HideToTray();
            }
        }

        private void HideToTray()
        {
            Hide();
            if (!_closeConfirmShown)
            {
                _closeConfirmShown = true;
                notifyIcon.BalloonTipTitle = "PrintQUEUE sigue en ejecución";
                notifyIcon.BalloonTipText = "La aplicación se minimizó a la bandeja. Para cerrarla por completo, click derecho sobre el ícono y seleccione Salir.";
                notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
                notifyIcon.ShowBalloonTip(5000);
            }
        }

        /// <summary>
        /// Show alone would leave a minimized window minimized; resetting WindowState and calling
        /// Activate bring it back to the front.
        /// </summary>
        private void ShowFromTray()
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Pause stops and discards every worker, so resuming builds new workers from the current
        /// config rather than continuing the old ones.
        /// </summary>
        private void TrayMenuPause_Click(object sender, EventArgs e)
        {
            if (!_paused)
            {
                StopAllWorkers();
                _paused = true;
                // Rows are marked here directly because RefreshWorkerStates skips printers without
                // a worker and would leave their old state text.
                foreach (ListViewItem item in listImpresoras.Items)
                {
                    if (item.SubItems.Count >= 4)
                        item.SubItems[3].Text = "Pausado";
                }
                trayMenuPause.Text = "Reanudar";
                statusLabel.Text = "Pausado";
            }
            else
            {
                // _paused is cleared before StartAllWorkers, because that method returns at once
                // while the flag is true.
                _paused = false;
                trayMenuPause.Text = "Pausar";
                StartAllWorkers();
            }
        }

        /// <summary>
        /// The flag is set first so that the FormClosing raised by Application.Exit is not
        /// cancelled. Hiding the tray icon before exiting keeps a stale icon from staying in the
        /// notification area.
        /// </summary>
        private void ExitApplication()
        {
            _exitRequested = true;
            SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
            NetworkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;
            timerEstado.Stop();
            StopAllWorkers();
            notifyIcon.Visible = false;
            Application.Exit();
        }

        /// <summary>
        /// Disposing components releases the timer, tray icon and tray menu that were created with
        /// it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        // ---------------------------------------------------------------
        //  Diseño (programático para mantenerlo self-contained, sin
        //  depender de un .Designer.cs generado por VS)
        // ---------------------------------------------------------------
        private void InitializeComponent()
        {
            components = new Container();
            tabControl = new TabControl();
            tabPageConfiguracion = new TabPage();
            tabPageImpresoras = new TabPage();
            tabPageLog = new TabPage();
            lblConfigInfo = new Label();
            picLogo = new PictureBox();
            timerEstado = new Timer(components) { Interval = 3000 };

            // Tab Impresoras
            listImpresoras = new ListView();
            colImprNombre = new ColumnHeader();
            colImprId = new ColumnHeader();
            colImprUrl = new ColumnHeader();
            colImprEstado = new ColumnHeader();
            colImprFisica = new ColumnHeader();
            panelImpresorasButtons = new FlowLayoutPanel();
            btnImprAgregar = new Button();
            btnImprEditar = new Button();
            btnImprProbar = new Button();
            btnImprEliminar = new Button();

            // Tab Log
            panelLogButtons = new FlowLayoutPanel();
            lblLogFiltro = new Label();
            cmbLogFiltro = new ComboBox();
            btnLogLimpiar = new Button();
            listLog = new ListView();
            colLogFecha = new ColumnHeader();
            colLogImpresora = new ColumnHeader();
            colLogNivel = new ColumnHeader();
            colLogMensaje = new ColumnHeader();

            statusStrip = new StatusStrip();
            statusLabel = new ToolStripStatusLabel();

            notifyIcon = new NotifyIcon(components);
            trayMenu = new ContextMenuStrip(components);
            trayMenuShow = new ToolStripMenuItem();
            trayMenuPause = new ToolStripMenuItem();
            trayMenuSeparator = new ToolStripSeparator();
            trayMenuExit = new ToolStripMenuItem();

            tabControl.SuspendLayout();
            tabPageConfiguracion.SuspendLayout();
            tabPageImpresoras.SuspendLayout();
            tabPageLog.SuspendLayout();
            statusStrip.SuspendLayout();
            panelImpresorasButtons.SuspendLayout();
            panelLogButtons.SuspendLayout();
            trayMenu.SuspendLayout();
            ((ISupportInitialize)picLogo).BeginInit();
            SuspendLayout();

            // tabControl
            tabControl.Controls.Add(tabPageConfiguracion);
            tabControl.Controls.Add(tabPageImpresoras);
            tabControl.Controls.Add(tabPageLog);
            tabControl.Dock = DockStyle.Fill;
            tabControl.Location = new Point(0, 0);
            tabControl.Name = "tabControl";
            tabControl.SelectedIndex = 0;
            tabControl.Size = new Size(900, 578);
            tabControl.TabIndex = 0;

            // tabPageConfiguracion
            tabPageConfiguracion.Controls.Add(picLogo);
            tabPageConfiguracion.Controls.Add(lblConfigInfo);
            tabPageConfiguracion.Location = new Point(4, 24);
            tabPageConfiguracion.Name = "tabPageConfiguracion";
            tabPageConfiguracion.Padding = new Padding(12);
            tabPageConfiguracion.Size = new Size(892, 550);
            tabPageConfiguracion.TabIndex = 0;
            tabPageConfiguracion.Text = "Configuración";
            tabPageConfiguracion.UseVisualStyleBackColor = true;

            // lblConfigInfo
            lblConfigInfo.AutoSize = false;
            lblConfigInfo.Location = new Point(15, 20);
            lblConfigInfo.Name = "lblConfigInfo";
            lblConfigInfo.Size = new Size(660, 60);
            lblConfigInfo.TabIndex = 0;
            lblConfigInfo.Text = "La URL de WelmeVik y la contraseña se configuran por impresora, lo que permite atender varias instancias desde el mismo agente.\r\n\r\nVaya a la pestaña \"Impresoras\" para agregar, editar o probar las impresoras.";

            // picLogo
            picLogo.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            picLogo.Size = new Size(200, 200);
            picLogo.Location = new Point(tabPageConfiguracion.Width - picLogo.Width - 24, tabPageConfiguracion.Height - picLogo.Height - 24);
            picLogo.Name = "picLogo";
            picLogo.SizeMode = PictureBoxSizeMode.Zoom;
            picLogo.TabIndex = 1;
            picLogo.TabStop = false;

            // tabPageImpresoras
            tabPageImpresoras.Controls.Add(listImpresoras);
            tabPageImpresoras.Controls.Add(panelImpresorasButtons);
            tabPageImpresoras.Location = new Point(4, 24);
            tabPageImpresoras.Name = "tabPageImpresoras";
            tabPageImpresoras.Padding = new Padding(8);
            tabPageImpresoras.Size = new Size(892, 550);
            tabPageImpresoras.TabIndex = 1;
            tabPageImpresoras.Text = "Impresoras";
            tabPageImpresoras.UseVisualStyleBackColor = true;

            // listImpresoras
            listImpresoras.Columns.AddRange(new ColumnHeader[] { colImprNombre, colImprId, colImprUrl, colImprEstado, colImprFisica });
            listImpresoras.Dock = DockStyle.Fill;
            listImpresoras.FullRowSelect = true;
            listImpresoras.GridLines = true;
            listImpresoras.Location = new Point(8, 8);
            listImpresoras.Name = "listImpresoras";
            listImpresoras.Size = new Size(876, 494);
            listImpresoras.TabIndex = 0;
            listImpresoras.UseCompatibleStateImageBehavior = false;
            listImpresoras.View = View.Details;

            colImprNombre.Text = "Nombre";
            colImprNombre.Width = 160;
            colImprId.Text = "ID";
            colImprId.Width = 100;
            colImprUrl.Text = "URL WelmeVik";
            colImprUrl.Width = 220;
            colImprEstado.Text = "Estado";
            colImprEstado.Width = 190;
            colImprFisica.Text = "Impresora física";
            colImprFisica.Width = 260;

            // panelImpresorasButtons
            panelImpresorasButtons.Controls.Add(btnImprAgregar);
            panelImpresorasButtons.Controls.Add(btnImprEditar);
            panelImpresorasButtons.Controls.Add(btnImprProbar);
            panelImpresorasButtons.Controls.Add(btnImprEliminar);
            panelImpresorasButtons.Dock = DockStyle.Bottom;
            panelImpresorasButtons.Location = new Point(8, 502);
            panelImpresorasButtons.Name = "panelImpresorasButtons";
            panelImpresorasButtons.Padding = new Padding(0, 6, 0, 0);
            panelImpresorasButtons.Size = new Size(876, 40);
            panelImpresorasButtons.TabIndex = 1;

            btnImprAgregar.Location = new Point(3, 9);
            btnImprAgregar.Name = "btnImprAgregar";
            btnImprAgregar.Size = new Size(100, 28);
            btnImprAgregar.TabIndex = 0;
            btnImprAgregar.Text = "Agregar";
            btnImprAgregar.UseVisualStyleBackColor = true;

            btnImprEditar.Location = new Point(109, 9);
            btnImprEditar.Name = "btnImprEditar";
            btnImprEditar.Size = new Size(100, 28);
            btnImprEditar.TabIndex = 1;
            btnImprEditar.Text = "Editar";
            btnImprEditar.UseVisualStyleBackColor = true;

            btnImprProbar.Location = new Point(215, 9);
            btnImprProbar.Name = "btnImprProbar";
            btnImprProbar.Size = new Size(100, 28);
            btnImprProbar.TabIndex = 2;
            btnImprProbar.Text = "Probar";
            btnImprProbar.UseVisualStyleBackColor = true;

            btnImprEliminar.Location = new Point(321, 9);
            btnImprEliminar.Name = "btnImprEliminar";
            btnImprEliminar.Size = new Size(100, 28);
            btnImprEliminar.TabIndex = 3;
            btnImprEliminar.Text = "Eliminar";
            btnImprEliminar.UseVisualStyleBackColor = true;

            // tabPageLog
            tabPageLog.Controls.Add(listLog);
            tabPageLog.Controls.Add(panelLogButtons);
            tabPageLog.Location = new Point(4, 24);
            tabPageLog.Name = "tabPageLog";
            tabPageLog.Padding = new Padding(8);
            tabPageLog.Size = new Size(892, 550);
            tabPageLog.TabIndex = 2;
            tabPageLog.Text = "Log";
            tabPageLog.UseVisualStyleBackColor = true;

            // panelLogButtons
            panelLogButtons.Controls.Add(lblLogFiltro);
            panelLogButtons.Controls.Add(cmbLogFiltro);
            panelLogButtons.Controls.Add(btnLogLimpiar);
            panelLogButtons.Dock = DockStyle.Top;
            panelLogButtons.Location = new Point(8, 8);
            panelLogButtons.Name = "panelLogButtons";
            panelLogButtons.Padding = new Padding(0, 0, 0, 6);
            panelLogButtons.Size = new Size(876, 40);
            panelLogButtons.TabIndex = 0;

            lblLogFiltro.AutoSize = true;
            lblLogFiltro.Location = new Point(3, 0);
            lblLogFiltro.Margin = new Padding(3, 8, 3, 0);
            lblLogFiltro.Name = "lblLogFiltro";
            lblLogFiltro.Text = "Filtro:";

            cmbLogFiltro.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbLogFiltro.Items.AddRange(new object[] { "Todo", "Info", "Warning", "Error" });
            cmbLogFiltro.Location = new Point(45, 3);
            cmbLogFiltro.Name = "cmbLogFiltro";
            cmbLogFiltro.SelectedIndex = 0;
            cmbLogFiltro.Size = new Size(120, 23);
            cmbLogFiltro.TabIndex = 1;

            btnLogLimpiar.Location = new Point(171, 3);
            btnLogLimpiar.Name = "btnLogLimpiar";
            btnLogLimpiar.Size = new Size(100, 26);
            btnLogLimpiar.TabIndex = 2;
            btnLogLimpiar.Text = "Limpiar log";
            btnLogLimpiar.UseVisualStyleBackColor = true;

            // listLog
            listLog.Columns.AddRange(new ColumnHeader[] { colLogFecha, colLogImpresora, colLogNivel, colLogMensaje });
            listLog.Dock = DockStyle.Fill;
            listLog.FullRowSelect = true;
            listLog.GridLines = true;
            listLog.Location = new Point(8, 48);
            listLog.Name = "listLog";
            listLog.Size = new Size(876, 494);
            listLog.TabIndex = 1;
            listLog.UseCompatibleStateImageBehavior = false;
            listLog.View = View.Details;

            colLogFecha.Text = "Fecha/Hora";
            colLogFecha.Width = 160;
            colLogImpresora.Text = "Impresora";
            colLogImpresora.Width = 160;
            colLogNivel.Text = "Nivel";
            colLogNivel.Width = 80;
            colLogMensaje.Text = "Mensaje";
            colLogMensaje.Width = 450;

            // statusStrip
            statusStrip.Items.AddRange(new ToolStripItem[] { statusLabel });
            statusStrip.Location = new Point(0, 578);
            statusStrip.Name = "statusStrip";
            statusStrip.Size = new Size(900, 22);
            statusStrip.TabIndex = 1;
            statusLabel.Name = "statusLabel";
            statusLabel.Text = "Listo";

            // notifyIcon
            notifyIcon.ContextMenuStrip = trayMenu;
            notifyIcon.Text = "PrintQUEUE";
            notifyIcon.Visible = true;

            trayMenu.Items.AddRange(new ToolStripItem[] { trayMenuShow, trayMenuPause, trayMenuSeparator, trayMenuExit });
            trayMenu.Name = "trayMenu";
            trayMenu.Size = new Size(140, 76);

            trayMenuShow.Name = "trayMenuShow";
            trayMenuShow.Text = "Mostrar";
            trayMenuPause.Name = "trayMenuPause";
            trayMenuPause.Text = "Pausar";
            trayMenuSeparator.Name = "trayMenuSeparator";
            trayMenuExit.Name = "trayMenuExit";
            trayMenuExit.Text = "Salir";

            // MainForm
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(900, 600);
            Controls.Add(tabControl);
            Controls.Add(statusStrip);
            MinimumSize = new Size(600, 400);
            Name = "MainForm";
            Text = "PrintQUEUE";

            tabControl.ResumeLayout(false);
            tabPageConfiguracion.ResumeLayout(false);
            tabPageConfiguracion.PerformLayout();
            tabPageImpresoras.ResumeLayout(false);
            tabPageLog.ResumeLayout(false);
            statusStrip.ResumeLayout(false);
            statusStrip.PerformLayout();
            panelImpresorasButtons.ResumeLayout(false);
            panelLogButtons.ResumeLayout(false);
            panelLogButtons.PerformLayout();
            trayMenu.ResumeLayout(false);
            ((ISupportInitialize)picLogo).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
