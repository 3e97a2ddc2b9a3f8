// Stand-in of a web map's XYZ tile server, on 127.0.0.1. GET /{mode}/{z}/{x}/{y}.png answers a 256 x 256 PNG drawn
// from the request (a colour of its own per tile, its border and its z/x/y); a tile outside the zoom's grid is 404.
// Modes: "tiles" always answers; "flaky" answers 503 to the first request of each tile (the retry path);
// "holes" answers 404 where x + y is odd (missing tiles); "empty" answers 404 and "down" 500 to everything.
// Start: `mono bin/TileServer.exe [port]` (default 8480); tests create StandIn.Servers.TileServer with a free port.
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Net.Sockets;

namespace StandIn.Servers
{
    /// <summary>An HTTP server on 127.0.0.1 that answers each request on its own thread.</summary>
    public abstract class LocalServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private int _requests;

        protected LocalServer(int port)
        {
            Port = port;
            _listener.Prefixes.Add(BaseUrl + "/");
        }

        public int Port { get; }
        public string BaseUrl => "http://127.0.0.1:" + Port;

        /// <summary>Requests answered so far.</summary>
        public int Requests => _requests;

        /// <summary>A port no one listens on now.</summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                Interlocked.Increment(ref _requests);
                try { Answer(context.Request, context.Response); }
                catch (Exception) { context.Response.StatusCode = 500; }
                finally { context.Response.Close(); }
            }
        }

        protected abstract void Answer(HttpListenerRequest request, HttpListenerResponse response);

        protected static void Send(HttpListenerResponse response, string contentType, byte[] body)
        {
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }

        public void Dispose() => _listener.Close();
    }

    public sealed class TileServer : LocalServer
    {
        private readonly HashSet<string> _seen = new HashSet<string>();

        public TileServer(int port) : base(port) { }

        protected override void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            var parts = request.Url.AbsolutePath.Trim('/').Split('/');
            if (parts.Length != 4 || !parts[3].EndsWith(".png")
                || !int.TryParse(parts[1], out int z) || !int.TryParse(parts[2], out int x)
                || !int.TryParse(parts[3].Substring(0, parts[3].Length - 4), out int y)
                || z < 0 || z > 22 || x < 0 || y < 0 || x >= 1 << z || y >= 1 << z)
            {
                response.StatusCode = 404;
                return;
            }
            string mode = parts[0];
            if (mode == "down") { response.StatusCode = 500; return; }
            if (mode == "empty" || (mode == "holes" && (x + y) % 2 == 1)) { response.StatusCode = 404; return; }
            if (mode == "flaky")
            {
                lock (_seen)
                    if (_seen.Add(z + "/" + x + "/" + y)) { response.StatusCode = 503; return; }
            }
            else if (mode != "tiles" && mode != "holes") { response.StatusCode = 404; return; }

            Send(response, "image/png", Draw(z, x, y));
        }

        private static byte[] Draw(int z, int x, int y)
        {
            using (var bitmap = new Bitmap(256, 256))
            using (var g = Graphics.FromImage(bitmap))
            using (var font = new Font(FontFamily.GenericSansSerif, 14))
            using (var stream = new MemoryStream())
            {
                int hash = (x * 73856093) ^ (y * 19349663) ^ (z * 83492791);
                g.Clear(Color.FromArgb(255, 128 + (hash & 0x7F), 128 + ((hash >> 7) & 0x7F), 128 + ((hash >> 14) & 0x7F)));
                g.DrawRectangle(Pens.DimGray, 0, 0, 255, 255);
                g.DrawString(z + "/" + x + "/" + y, font, Brushes.Black, 8, 8);
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8480;
            using (var server = new TileServer(port))
            {
                server.Start();
                Console.WriteLine("Тайловый сервер: " + server.BaseUrl + "/tiles/{z}/{x}/{y}.png (также flaky, holes, empty, down). Enter - выход.");
                Console.ReadLine();
            }
        }
    }
}
