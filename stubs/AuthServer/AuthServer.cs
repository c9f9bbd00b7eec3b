// Stand-in for the product's licence and update server: refuses every /api/auth/* call, serves update files from a folder.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace AuthServerStub
{
    public sealed class AuthServer : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        readonly string _root;

        int Port { get; }
        string Folder { get; }
        public string Url => "http://127.0.0.1:" + Port;

        public AuthServer(int port, string folder)
        {
            Port = port;
            Folder = folder;
            _root = string.IsNullOrEmpty(folder) ? null : Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            new Thread(Loop) { IsBackground = true, Name = "AuthServer" }.Start();
        }

        public static AuthServer Start(string folder) => new AuthServer(FreePort(), folder);

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public Action<string> Log { get; set; }

        void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var res = ctx.Response;
            string path = Uri.UnescapeDataString(req.Url.AbsolutePath);
            try
            {
                if (path.StartsWith("/api/auth/", StringComparison.OrdinalIgnoreCase))
                {
                    // Always refused, never signed: no key exists here.
                    Send(res, 401, "application/json", Encoding.UTF8.GetBytes("{\"error\":\"login refused: this server accepts no account\"}"));
                }
                else if (req.HttpMethod == "GET" && FileFor(path) is string file)
                    Send(res, 200, "application/octet-stream", File.ReadAllBytes(file));
                else
                    Send(res, 404, "application/json", Encoding.UTF8.GetBytes("{\"error\":\"not found\"}"));
                Log?.Invoke(req.HttpMethod + " " + path + " -> " + res.StatusCode);
            }
            catch (Exception ex) { Log?.Invoke(req.HttpMethod + " " + path + " failed: " + ex.Message); }
            finally { try { res.Close(); } catch { } }
        }

        string FileFor(string path)
        {
            if (_root == null) return null;
            string full = Path.GetFullPath(Path.Combine(_root, path.TrimStart('/', '\\')));
            return full.StartsWith(_root, StringComparison.Ordinal) && File.Exists(full) ? full : null;
        }

        static void Send(HttpListenerResponse res, int status, string contentType, byte[] body)
        {
            res.StatusCode = status;
            res.ContentType = contentType;
            res.ContentLength64 = body.Length;
            res.OutputStream.Write(body, 0, body.Length);
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch { }
        }

        static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: AuthServer.exe <port> [folder]");
                return 2;
            }
            using (var server = new AuthServer(port, args.Length > 1 ? args[1] : null))
            {
                server.Log = Console.WriteLine;
                Console.WriteLine("AuthServer listening on " + server.Url + (server.Folder != null ? ", serving " + Path.GetFullPath(server.Folder) : ", no file folder"));
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
            return 0;
        }
    }
}
