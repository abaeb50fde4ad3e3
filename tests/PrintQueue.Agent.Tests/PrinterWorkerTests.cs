/*
 * Tests run a PrinterWorker against the shared agent fixture. Each starts the worker, passes Pump
 * the condition to wait for, and then inspects what the worker's events collected. One test checks
 * that queued jobs arrive in order, with consecutive queue IDs and unaltered bytes. The other
 * checks that a bad password ends in the SinConexion state with one error log.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using Xunit;
using static WelmeVik.PrintQueue.Agent.Tests.AgentFixture;

namespace WelmeVik.PrintQueue.Agent.Tests
{
    [Collection("Agente")]
    public class PrinterWorkerTests
    {
        private readonly AgentFixture _agent;

        public PrinterWorkerTests(AgentFixture agent)
        {
            _agent = agent;
        }

        [Fact]
        public void JobsArriveInOrderWithTheirBytes()
        {
            // A concurrent queue keeps the events in arrival order, which the order assertion
            // depends on.
            var jobs = new ConcurrentQueue<JobReceivedEventArgs>();
            var worker = new PrinterWorker("Caja orden", _agent.BaseUrl, "orden", Passwd);
            worker.JobReceived += (s, e) => jobs.Enqueue(e);
            worker.Start();
            // Jobs are queued only after the worker reports Conectado.
            Pump(() => worker.State == WorkerState.Conectado, "conecta");

            _agent.QueueJob("orden", "Primero", Encoding.UTF8.GetBytes("uno"));
            // The zero, escape and 0xFF bytes must come back unchanged, not treated as text.
            _agent.QueueJob("orden", "Segundo", new byte[] { 0, 0x1B, 0xFF });
            Pump(() => jobs.Count == 2, "llegan los dos");
            worker.Stop();

            Assert.Equal(new[] { "Primero", "Segundo" }, jobs.Select(j => j.Name));
            // The second job's ID must be exactly the first plus one.
            Assert.Equal(jobs.First().QueueId + 1, jobs.Last().QueueId);
            Assert.Equal(new byte[] { 0, 0x1B, 0xFF }, jobs.Last().Data);
            Assert.Equal(WorkerState.Detenido, worker.State);
        }

        [Fact]
        public void AWrongPasswordIsLoggedAndNeverConnects()
        {
            var logs = new ConcurrentQueue<WorkerLogEventArgs>();
            var worker = new PrinterWorker("Caja clave", _agent.BaseUrl, "clave", "otra");
            worker.Log += (s, e) => logs.Enqueue(e);
            worker.Start();
            Pump(() => worker.State == WorkerState.SinConexion, "queda Sin conexión");
            worker.Stop();

            // Single fails on zero logs or on more than one, so the rejection must be logged
            // exactly once.
            WorkerLogEventArgs log = logs.Single();
            Assert.Equal(LogLevel.Error, log.Level);
            Assert.Contains("rechazó el ID o la contraseña", log.Message);
        }
    }
}
