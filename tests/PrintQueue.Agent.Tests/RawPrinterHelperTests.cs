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
            byte[] bytes = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();

            RawPrinterHelper.SendBytesToPrinter(physical, bytes, "WelmeVik #7 Pedido");
            RawPrinterHelper.SendBytesToPrinter(physical, bytes, "WelmeVik #7 Pedido");

            string[] printed = _agent.Printed(physical);
            Assert.Equal(new[] { "0001 WelmeVik #7 Pedido", "0002 WelmeVik #7 Pedido" }, printed.Select(Path.GetFileName));
            Assert.Equal(bytes, File.ReadAllBytes(printed[0]));
        }

        [Fact]
        public void AnUnknownPrinterThrowsSayingWhich()
        {
            var ex = Assert.Throws<InvalidOperationException>(
                () => RawPrinterHelper.SendBytesToPrinter("No existe", new byte[] { 1 }, "x"));
            Assert.Equal("No se pudo abrir la impresora 'No existe' (error 1801).", ex.Message);
        }
    }
}
