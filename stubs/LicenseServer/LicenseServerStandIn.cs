// Stand-in for the license server: on 127.0.0.1 it refuses every key on the check
// (verificar.php) and activate (ativar.php) scripts and acknowledges reports (relatorio.php).
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LicenseServer
{
    /// <summary>License server that always refuses, in the LicenseAnswer JSON format.</summary>
    public sealed class LicenseServerStandIn : IDisposable
    {
        /// <summary>The refusal sent for every key.</summary>
        public const string Refusal = "{\"status\":\"refused\",\"text\":\"Erro: Chave invalida, contate!\"}";

        private readonly HttpListener _listener = new HttpListener();

        public LicenseServerStandIn(int port)
        {
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync().ConfigureAwait(false); }
                catch (Exception) { return; } // stopped
                Answer(context);
            }
        }

        private static void Answer(HttpListenerContext context)
        {
            var segments = context.Request.Url.Segments;
            string body;
            switch (segments[segments.Length - 1])
            {
                case "verificar.php":
                case "ativar.php": body = Refusal; break;
                case "relatorio.php": body = "{\"ok\":1}"; break;
                default: body = null; break;
            }
            try
            {
                var response = context.Response;
                response.StatusCode = body == null ? 404 : 200;
                var bytes = Encoding.UTF8.GetBytes(body ?? "not found");
                response.ContentType = body == null ? "text/plain" : "application/json; charset=utf-8";
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
            }
            catch (Exception) { } // the client went away
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    public static class Program
    {
        /// <summary>Serves on 127.0.0.1:&lt;first argument&gt; until stdin closes or Ctrl+C.</summary>
        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: LicenseServer <port>");
                return 2;
            }
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            using (var server = new LicenseServerStandIn(port))
            {
                server.Start();
                Console.WriteLine("License server stand-in on http://127.0.0.1:" + port + "/");
                Task.Run(() => { while (Console.In.ReadLine() != null) { } stop.Set(); });
                stop.Wait();
            }
            return 0;
        }
    }
}
