using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using WelmeVik.PrintQueue.Agent.Config;
using Xunit;
using static WelmeVik.PrintQueue.Agent.Tests.AgentFixture;

namespace WelmeVik.PrintQueue.Agent.Tests
{
    [Collection("Agente")]
    public class MainFormTests
    {
        private readonly AgentFixture _agent;

        public MainFormTests(AgentFixture agent)
        {
            _agent = agent;
        }

        [Fact]
        public void OpensWithItsTabsAndNoPrinters()
        {
            RunAgent(new PrinterConfig[0], form =>
            {
                Assert.Equal(new[] { "Configuración", "Impresoras", "Log" },
                    Find<TabControl>(form, "tabControl").TabPages.Cast<TabPage>().Select(t => t.Text));
                Assert.Equal("Listo (sin impresoras)", Field<ToolStripStatusLabel>(form, "statusLabel").Text);
                Assert.NotNull(Find<PictureBox>(form, "picLogo").Image);
            });
        }

        [Fact]
        public void AddsAndDeletesAPrinterThroughItsDialogs()
        {
            RunAgent(new PrinterConfig[0], form =>
            {
                AnswerNextDialog(form, dialog =>
                {
                    TextBox[] boxes = dialog.Controls.OfType<TextBox>().ToArray();
                    boxes[0].Text = _agent.BaseUrl;
                    boxes[1].Text = "Caja alta";
                    boxes[2].Text = "alta";
                    boxes[3].Text = Passwd;
                    dialog.Controls.OfType<ComboBox>().Single().Text = "Termica";
                    ((Button)dialog.AcceptButton).PerformClick();
                });
                Click(form, "btnImprAgregar");

                PrinterConfig saved = ConfigService.Load().Printers.Single();
                Assert.Equal(new[] { "Caja alta", "alta", _agent.BaseUrl, "Termica" },
                    new[] { saved.Name, saved.Id, saved.BaseUrl, saved.PhysicalPrinter });
                Assert.NotEqual(Passwd, saved.ProtectedPasswd);
                Assert.Equal(Passwd, ConfigService.UnprotectPassword(saved.ProtectedPasswd));
                Pump(() => PrinterStatus(form).StartsWith("Conectado"), "la impresora agregada conecta");

                Find<ListView>(form, "listImpresoras").Items[0].Selected = true;
                AnswerNextDialog(form, box => box.DialogResult = DialogResult.Yes);
                Click(form, "btnImprEliminar");

                Assert.Empty(Find<ListView>(form, "listImpresoras").Items);
                Assert.Empty(ConfigService.Load().Printers);
            });
        }

        [Fact]
        public void PrintsTheJobsReceivedFromWelmeVik()
        {
            string physical = _agent.PhysicalPrinter("Cocina");
            RunAgent(new[] { _agent.Printer("cola", physical) }, form =>
            {
                Pump(() => PrinterStatus(form).StartsWith("Conectado · señal hace"), "estado Conectado");

                byte[] ticket = { 0x1B, 0x40, (byte)'H', (byte)'o', (byte)'l', (byte)'a', 0x0A, 0x1D, 0x56, 0x42, 0x00 };
                _agent.QueueJob("cola", "Mesa 4", ticket);

                Pump(() => _agent.Printed(physical).Length == 1, "el trabajo llega a la impresora física");
                string printed = _agent.Printed(physical).Single();
                Assert.EndsWith(" Mesa 4", printed);
                Assert.Contains("WelmeVik #", printed);
                Assert.Equal(ticket, File.ReadAllBytes(printed));
                Pump(() => LogMessages(form).Any(m => m.Contains("\"Mesa 4\" enviado a 'Cocina'")), "el log lo dice");
            });
        }

        [Fact]
        public void ReconnectsWhenTheComputerWakesUp()
        {
            string physical = _agent.PhysicalPrinter("Barra");
            RunAgent(new[] { _agent.Printer("despierta", physical) }, form =>
            {
                Pump(() => PrinterStatus(form).StartsWith("Conectado"), "estado Conectado");

                typeof(MainForm).GetMethod("SystemEvents_PowerModeChanged", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(form, new object[] { null, new PowerModeChangedEventArgs(PowerModes.Resume) });

                Pump(() => LogMessages(form).Count(m => m == "Conectado a WelmeVik.") == 2, "conecta de nuevo");
                Assert.Contains(LogMessages(form), m => m.StartsWith("Se reabre la conexión: la computadora despertó"));
                _agent.QueueJob("despierta", "Despues", new byte[] { 1, 2, 3 });
                Pump(() => _agent.Printed(physical).Length == 1, "sigue recibiendo");
            });
        }

        [Fact]
        public void PausesResumesAndExitsFromTheTray()
        {
            string physical = _agent.PhysicalPrinter("Salon");
            RunAgent(new[] { _agent.Printer("pausa", physical) }, form =>
            {
                Pump(() => PrinterStatus(form).StartsWith("Conectado"), "estado Conectado");
                ToolStripMenuItem pause = Field<ToolStripMenuItem>(form, "trayMenuPause");

                pause.PerformClick();
                Assert.Equal("Pausado", PrinterStatus(form));
                Assert.Equal("Reanudar", pause.Text);
                // Editarla en pausa no la vuelve a conectar.
                Find<ListView>(form, "listImpresoras").Items[0].Selected = true;
                AnswerNextDialog(form, dialog => ((Button)dialog.AcceptButton).PerformClick());
                Click(form, "btnImprEditar");
                _agent.QueueJob("pausa", "En pausa", new byte[] { 7 });
                Thread.Sleep(1000);
                Assert.Empty(_agent.Printed(physical));

                pause.PerformClick();
                Assert.Equal("Pausar", pause.Text);
                Pump(() => _agent.Printed(physical).Length == 1, "al reanudar llega lo encolado");

                Field<ToolStripMenuItem>(form, "trayMenuExit").PerformClick();
                Assert.True(form.IsDisposed || !form.Visible);
                Assert.False(Field<NotifyIcon>(form, "notifyIcon").Visible);
            });
        }

        [Fact]
        public void ProbarWritesTheTestTicket()
        {
            string physical = _agent.PhysicalPrinter("Caja");
            var printer = new PrinterConfig { Name = "Mostrador", Id = "mostrador", PhysicalPrinter = physical };
            RunAgent(new[] { printer }, form =>
            {
                Find<ListView>(form, "listImpresoras").Items[0].Selected = true;
                Click(form, "btnImprProbar");

                string printed = _agent.Printed(physical).Single();
                Assert.EndsWith(" WelmeVik Test", printed);
                string ticket = Encoding.ASCII.GetString(File.ReadAllBytes(printed));
                Assert.StartsWith("\x1B@\x1B!0PRUEBA DE IMPRESION\n\x1B!\0PrintQUEUE - WelmeVik\nImpresora: Mostrador\n", ticket);
                Assert.EndsWith("\x1DVB\0", ticket);
                Assert.Contains(LogMessages(form), m => m.StartsWith("Ticket de prueba enviado a 'Caja'"));
            });
        }

        [Fact]
        public void LogFilterShowsOnlyTheChosenLevel()
        {
            // Sin URL: aviso (Warning). Contraseña que no se puede descifrar: error.
            RunAgent(new[]
            {
                new PrinterConfig { Name = "Sin URL", Id = "a" },
                new PrinterConfig { Name = "Otra PC", Id = "b", BaseUrl = _agent.BaseUrl, ProtectedPasswd = "AAAA" }
            }, form =>
            {
                ListView log = Find<ListView>(form, "listLog");
                ComboBox filter = Find<ComboBox>(form, "cmbLogFiltro");
                Assert.Equal(2, log.Items.Count);

                filter.SelectedItem = "Error";
                Assert.Equal(new[] { "Otra PC" }, log.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text));

                filter.SelectedItem = "Todo";
                Assert.Equal(new[] { "Sin URL", "Otra PC" }, log.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text));

                Click(form, "btnLogLimpiar");
                filter.SelectedItem = "Warning";
                Assert.Empty(log.Items);
            });
        }
    }
}
