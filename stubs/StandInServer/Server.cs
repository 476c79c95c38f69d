/*
 * Stand-in for the product's servers (licence, API, update and definitions hosts, crash reports),
 * which cannot be had here. It listens on 127.0.0.1 only; DevOverrides.ServerBase points the code
 * at its Base. Each area of the code adds its endpoints in a class of its own that implements
 * IEndpoints (found when the server is created). A GET that no endpoint takes is answered from the
 * files under DataFolder (update descriptors, packages, definition files that a run puts there);
 * every request is kept in Received. Licence endpoints always refuse.
 *
 *   mono StandInServer.exe [port] [data folder]     runs until Ctrl-C or kill
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StandInServer
{
    /// <summary>The endpoints of one area; every implementation in this assembly is mapped.</summary>
    public interface IEndpoints
    {
        void Map(Server server);
    }

    /// <summary>One request as the server received it.</summary>
    public sealed class Received
    {
        public string Method { get; set; }
        public string Path { get; set; }
        public string Query { get; set; }
        public Dictionary<string, string> Headers { get; set; }
        public byte[] Body { get; set; }
        public string Text { get { return Encoding.UTF8.GetString(Body ?? new byte[0]); } }
    }

    public sealed class Server : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<Tuple<string, string, Action<Received, HttpListenerResponse>>> _routes =
            new List<Tuple<string, string, Action<Received, HttpListenerResponse>>>();
        private readonly ConcurrentQueue<Received> _received = new ConcurrentQueue<Received>();
        private readonly bool _ownFolder;

        public Server(int port = 0, string dataFolder = null)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Base = "http://127.0.0.1:" + port;
            _ownFolder = dataFolder == null;
            DataFolder = dataFolder ?? Path.Combine(Path.GetTempPath(), "standin-" + port);
            Directory.CreateDirectory(DataFolder);
            foreach (var type in typeof(Server).Assembly.GetTypes().Where(t => typeof(IEndpoints).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract))
                ((IEndpoints)Activator.CreateInstance(type)).Map(this);
            _listener.Prefixes.Add(Base + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true, Name = "StandInServer" }.Start();
        }

        /// <summary>http://127.0.0.1:port, without a trailing slash.</summary>
        public string Base { get; }

        /// <summary>The files served to a GET that no endpoint takes, by their path under this folder.</summary>
        public string DataFolder { get; }

        /// <summary>Every request received so far, oldest first.</summary>
        public IReadOnlyList<Received> Received { get { return _received.ToList(); } }

        /// <summary>
        /// Sends requests of this method (null: any) to a path (a trailing * takes every path that
        /// starts with what stands before it) to the handler, which writes the response.
        /// </summary>
        public void Map(string method, string path, Action<Received, HttpListenerResponse> handler)
        {
            lock (_routes) _routes.Add(Tuple.Create(method, path, handler));
        }

        /// <summary>Writes a text answer.</summary>
        public static void Reply(HttpListenerResponse response, string text, string contentType = "application/json", int status = 200)
        {
            byte[] data = Encoding.UTF8.GetBytes(text ?? "");
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                var request = context.Request;
                var body = new MemoryStream();
                if (request.HasEntityBody) request.InputStream.CopyTo(body);
                var received = new Received
                {
                    Method = request.HttpMethod,
                    Path = request.Url.AbsolutePath,
                    Query = request.Url.Query,
                    Headers = request.Headers.AllKeys.ToDictionary(k => k, k => request.Headers[k], StringComparer.OrdinalIgnoreCase),
                    Body = body.ToArray()
                };
                _received.Enqueue(received);
                Action<Received, HttpListenerResponse> handler;
                lock (_routes)
                {
                    handler = _routes.Where(r => r.Item1 == null || r.Item1 == received.Method)
                        .Where(r => r.Item2.EndsWith("*") ? received.Path.StartsWith(r.Item2.TrimEnd('*'), StringComparison.OrdinalIgnoreCase)
                                                          : string.Equals(received.Path, r.Item2, StringComparison.OrdinalIgnoreCase))
                        .Select(r => r.Item3).FirstOrDefault();
                }
                if (handler != null) handler(received, context.Response);
                else ServeFile(received, context.Response);
            }
            catch (Exception) { try { context.Response.StatusCode = 500; } catch (Exception) { } }
            finally { try { context.Response.Close(); } catch (Exception) { } }
        }

        private void ServeFile(Received received, HttpListenerResponse response)
        {
            string relative = Uri.UnescapeDataString(received.Path).TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
            string full = Path.GetFullPath(Path.Combine(DataFolder, relative));
            bool inside = full.StartsWith(Path.GetFullPath(DataFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
            if ((received.Method != "GET" && received.Method != "HEAD") || !inside || !File.Exists(full))
            {
                response.StatusCode = 404;
                return;
            }
            byte[] data = File.ReadAllBytes(full);
            response.ContentLength64 = data.Length;
            if (received.Method == "GET") response.OutputStream.Write(data, 0, data.Length);
        }

        public void Dispose()
        {
            try { _listener.Close(); } catch (Exception) { }
            // A folder the server made for itself goes with it.
            if (_ownFolder) try { Directory.Delete(DataFolder, true); } catch (Exception) { }
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            using (var server = new Server(port, args.Length > 1 ? args[1] : null))
            {
                Console.WriteLine("Serving " + server.Base + " from " + server.DataFolder);
                var done = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
                done.WaitOne();
            }
        }
    }
}
