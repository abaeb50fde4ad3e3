// Stand-in del servidor WelmeVik para correr PrintQUEUE sin él: no es WelmeVik, solo sirve
// la cola de impresión que usa el agente, en 127.0.0.1.
//   GET  /api/printqueue/{Id}/events          text/event-stream: "event: ping" al abrir y cada 15 s,
//                                              y cada trabajo en cola como "event: job".
//   POST /api/printqueue/{Id}/jobs?name=NAME  el cuerpo son los bytes del trabajo; responde su queueId.
// Ambos con Basic auth (Id y contraseña); un ID desconocido o una contraseña errónea reciben 401.
// Uso: WelmeVikServer.exe [puerto=8085] --printer ID:CONTRASEÑA [--printer ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace WelmeVik.PrintQueue.Stubs
{
    internal static class Program
    {
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, string> Passwords = new Dictionary<string, string>();
        private static readonly Dictionary<string, Queue<string>> Queues = new Dictionary<string, Queue<string>>();
        private static readonly Dictionary<string, int> Streams = new Dictionary<string, int>();
        private static int _lastQueueId;

        private static void Main(string[] args)
        {
            int port = 8085;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--printer" && i + 1 < args.Length)
                {
                    string[] idPasswd = args[++i].Split(new[] { ':' }, 2);
                    Passwords[idPasswd[0]] = idPasswd.Length > 1 ? idPasswd[1] : "";
                    Queues[idPasswd[0]] = new Queue<string>();
                    Streams[idPasswd[0]] = 0;
                }
                else port = int.Parse(args[i]);
            }

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"WelmeVik (stand-in) escuchando en http://127.0.0.1:{port} para: {string.Join(", ", Passwords.Keys)}");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                Task.Run(() => Handle(context));
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                string[] parts = context.Request.Url.AbsolutePath.Trim('/').Split('/');
                if (parts.Length != 4 || parts[0] != "api" || parts[1] != "printqueue")
                {
                    response.StatusCode = 404;
                }
                else if (!Authorized(context.Request, Uri.UnescapeDataString(parts[2])))
                {
                    response.StatusCode = 401;
                    response.AddHeader("WWW-Authenticate", "Basic realm=\"WelmeVik\"");
                }
                else if (parts[3] == "events" && context.Request.HttpMethod == "GET")
                {
                    Stream(Uri.UnescapeDataString(parts[2]), response);
                }
                else if (parts[3] == "jobs" && context.Request.HttpMethod == "POST")
                {
                    int queueId = Enqueue(Uri.UnescapeDataString(parts[2]), context.Request.QueryString["name"] ?? "", context.Request.InputStream);
                    byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { queueId }));
                    response.ContentType = "application/json";
                    response.OutputStream.Write(body, 0, body.Length);
                }
                else
                {
                    response.StatusCode = 404;
                }
                response.Close();
            }
            catch (Exception ex)
            {
                // El agente cerró la conexión (o se abrió otra para la misma impresora).
                Console.WriteLine("Conexión terminada: " + ex.Message);
                response.Abort();
            }
        }

        private static bool Authorized(HttpListenerRequest request, string id)
        {
            string header = request.Headers["Authorization"] ?? "";
            if (!header.StartsWith("Basic ")) return false;
            string[] idPasswd = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(new[] { ':' }, 2);
            string passwd;
            return idPasswd.Length == 2 && idPasswd[0] == id && Passwords.TryGetValue(id, out passwd) && passwd == idPasswd[1];
        }

        private static int Enqueue(string id, string name, Stream body)
        {
            var bytes = new MemoryStream();
            body.CopyTo(bytes);
            lock (Sync)
            {
                int queueId = ++_lastQueueId;
                Queues[id].Enqueue(JsonConvert.SerializeObject(new { queueId, name, data = Convert.ToBase64String(bytes.ToArray()) }));
                Monitor.PulseAll(Sync);
                Console.WriteLine($"Trabajo #{queueId} \"{name}\" ({bytes.Length} bytes) en cola para {id}");
                return queueId;
            }
        }

        /// <summary>Un stream por impresora: el último que abre reemplaza al anterior.</summary>
        private static void Stream(string id, HttpListenerResponse response)
        {
            int stream;
            lock (Sync)
            {
                stream = ++Streams[id];
                Monitor.PulseAll(Sync);
            }
            Console.WriteLine($"{id} conectada");
            response.ContentType = "text/event-stream";
            response.SendChunked = true;

            string job = null;
            while (true)
            {
                Write(response, job == null ? "event: ping\ndata: {}\n\n" : $"event: job\ndata: {job}\n\n");
                lock (Sync)
                {
                    // Un trabajo sale de la cola recién cuando quedó escrito en el stream.
                    if (job != null) Queues[id].Dequeue();
                    if (Queues[id].Count == 0 && Streams[id] == stream) Monitor.Wait(Sync, 15000);
                    if (Streams[id] != stream) throw new IOException("otra conexión tomó la impresora " + id);
                    job = Queues[id].Count > 0 ? Queues[id].Peek() : null;
                }
            }
        }

        private static void Write(HttpListenerResponse response, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.OutputStream.Flush();
        }
    }
}
