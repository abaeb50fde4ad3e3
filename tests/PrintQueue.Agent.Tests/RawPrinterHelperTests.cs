/*
 * Tests send raw bytes through RawPrinterHelper to a printer from the fixture and read back the
 * printed file. They check that the file name ends with the document name and the content matches.
 * An unknown printer must throw with an exact message.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace WelmeVik.PrintQueue.Agent.Tests
{
    [Collection("Agente")]
    public class RawPrinterHelperTests
    {
        private readonly AgentFixture _agent;

        public RawPrinterHelperTests(AgentFixture agent)
        {
            _agent = agent;
        }

        [Fact]
        public void TheBytesLandExactlyUnderTheDocName()
        {
            string physical = _agent.PhysicalPrinter("Térmica 80mm");
            // All 256 byte values, 0 to 255, so any altered byte shows in the comparison.
            byte[] bytes = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();

            RawPrinterHelper.SendBytesToPrinter(physical, bytes, "WelmeVik #7 Pedido");

            string printed = _agent.Printed(physical).Single();
            // The leading space means the document name follows a space at the end of the printed
            // path.
            Assert.EndsWith(" WelmeVik #7 Pedido", printed);
            Assert.Equal(bytes, File.ReadAllBytes(printed));
        }

        [Fact]
        public void AnUnknownPrinterThrowsSayingWhich()
        {
            var ex = Assert.Throws<InvalidOperationException>(
                () => RawPrinterHelper.SendBytesToPrinter("No existe", new byte[] { 1 }, "x"));
            // The whole message is compared, including the printer name and error code.
            Assert.Equal("No se pudo abrir la impresora 'No existe' (error 1801).", ex.Message);
        }
    }
}
