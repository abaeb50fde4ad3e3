using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using WelmeVik.PrintQueue.Agent.Config;
using Xunit;

namespace WelmeVik.PrintQueue.Agent.Tests
{
    [CollectionDefinition("Agente")]
    public class AgentCollection : ICollectionFixture<AgentFixture>
    {
    }

    /// <summary>
    /// Entorno de las pruebas: config y spooler en carpetas temporales, y el stand-in de WelmeVik
    /// corriendo en un puerto libre con las impresoras <see cref="PrinterIds"/>.
    /// </summary>
    public sealed class AgentFixture : IDisposable
    {
        public const string Passwd = "secreto";
        public static readonly string[] PrinterIds = { "alta", "cola", "despierta", "pausa", "orden", "clave" };

        private readonly Process _server;

        public string BaseUrl { get; }
        public string SpoolDir { get; }

        public AgentFixture()
        {
            string root = Path.Combine(Path.GetTempPath(), "printqueue-tests-" + Guid.NewGuid().ToString("N"));
            SpoolDir = Path.Combine(root, "spool");
            Directory.CreateDirectory(SpoolDir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
            Environment.SetEnvironmentVariable("PRINTQUEUE_SPOOL_DIR", SpoolDir);

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port;

            string printers = string.Join(" ", PrinterIds.Select(id => $"--printer {id}:{Passwd}"));
            _server = Process.Start(new ProcessStartInfo("mono", $"WelmeVikServer.exe {port} {printers}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            });
            var listening = new ManualResetEventSlim();
            _server.OutputDataReceived += (s, e) => listening.Set();
            _server.BeginOutputReadLine();
            Assert.True(listening.Wait(TimeSpan.FromSeconds(30)), "el stand-in de WelmeVik no arrancó");
        }

        public PrinterConfig Printer(string id, string physicalPrinter)
        {
            return new PrinterConfig
            {
                Name = "Caja " + id,
                Id = id,
                BaseUrl = BaseUrl,
                ProtectedPasswd = ConfigService.ProtectPassword(Passwd),
                PhysicalPrinter = physicalPrinter
            };
        }

        /// <summary>Una impresora física del stand-in del spooler: una carpeta nueva bajo PRINTQUEUE_SPOOL_DIR.</summary>
        public string PhysicalPrinter(string name)
        {
            Directory.CreateDirectory(Path.Combine(SpoolDir, name));
            return name;
        }

        public string[] Printed(string physicalPrinter)
        {
            return Directory.GetFiles(Path.Combine(SpoolDir, physicalPrinter)).OrderBy(f => f).ToArray();
        }

        /// <summary>Lo que hace la web de WelmeVik al encolar un ticket.</summary>
        public void QueueJob(string printerId, string name, byte[] data)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.Authorization] =
                    "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(printerId + ":" + Passwd));
                client.UploadData($"{BaseUrl}/api/printqueue/{printerId}/jobs?name={Uri.EscapeDataString(name)}", data);
            }
        }

        /// <summary>
        /// Una corrida del agente como la arranca Program: config guardada y MainForm en su propio hilo
        /// de UI; al final, "Salir" desde la bandeja (Application.Exit deja ese hilo sin bucle de mensajes).
        /// </summary>
        public static void RunAgent(PrinterConfig[] printers, Action<MainForm> use)
        {
            ExceptionDispatchInfo failure = null;
            var thread = new Thread(() =>
            {
                try
                {
                    ConfigService.Save(new AppConfig { Printers = printers.ToList() });
                    using (var form = new MainForm())
                    {
                        form.Show();
                        try
                        {
                            use(form);
                        }
                        finally
                        {
                            Field<ToolStripMenuItem>(form, "trayMenuExit").PerformClick();
                        }
                    }
                }
                catch (Exception ex)
                {
                    failure = ExceptionDispatchInfo.Capture(ex);
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            Assert.True(thread.Join(TimeSpan.FromSeconds(60)), "el agente quedó esperando (¿un diálogo abierto?)");
            failure?.Throw();
        }

        public static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        /// <summary>Como el usuario: abre la pestaña del botón y lo pulsa.</summary>
        public static void Click(MainForm form, string buttonName)
        {
            Button button = Find<Button>(form, buttonName);
            Find<TabControl>(form, "tabControl").SelectedTab = (TabPage)button.Parent.Parent;
            button.PerformClick();
        }

        public static T Field<T>(MainForm form, string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        public static string[] LogMessages(MainForm form)
        {
            return Find<ListView>(form, "listLog").Items.Cast<ListViewItem>().Select(i => i.SubItems[3].Text).ToArray();
        }

        public static string PrinterStatus(MainForm form)
        {
            return Find<ListView>(form, "listImpresoras").Items[0].SubItems[3].Text;
        }

        /// <summary>Atiende la UI hasta que se cumpla la condición (o falla a los 20 s).</summary>
        public static void Pump(Func<bool> until, string what)
        {
            var watch = Stopwatch.StartNew();
            while (!until())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20), "no ocurrió: " + what);
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>Cuando se abra el próximo diálogo modal (formulario o MessageBox), lo responde en el hilo de la UI.</summary>
        public static void AnswerNextDialog(Form owner, Action<Form> answer)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != owner && f.Visible);
                if (dialog == null) return;
                timer.Dispose();
                answer(dialog);
            };
            timer.Start();
        }

        public void Dispose()
        {
            _server.Kill();
        }
    }
}
