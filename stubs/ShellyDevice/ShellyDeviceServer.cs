// Stand-in for a Shelly Gen2 device: one device on 127.0.0.1 with GET /shelly, HTTP RPC under
// /rpc/<Method>, WebSocket RPC at /rpc with NotifyStatus / NotifyEvent pushes, and Gen2 digest
// auth (SHA-256) when started with a password.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace ShellyStandIn
{
    /// <summary>
    /// A simulated Shelly Gen2 device. State lives here and changes only through its RPCs,
    /// the console actions and cover movement.
    /// </summary>
    public sealed partial class ShellyDeviceServer : IDisposable
    {
        private static readonly TimeSpan RebootTime = TimeSpan.FromSeconds(2.5);
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        private readonly int _port;
        private readonly string _app, _name, _password, _mac, _id;
        private readonly bool _webSocket;
        private readonly object _gate = new object();
        private readonly List<Component> _components = new List<Component>();
        private readonly List<string> _calls = new List<string>();
        private readonly List<Peer> _peers = new List<Peer>();
        private readonly HashSet<long> _nonces = new HashSet<long>();  // issued since the last reboot
        private readonly Random _random = new Random();
        private readonly Stopwatch _clock = new Stopwatch();
        private HttpListener _listener;
        private Timer _mover;
        private double _lastTick;
        private DateTime _downUntil = DateTime.MinValue;

        /// <summary>
        /// Creates the device. <paramref name="components"/> is a comma list such as
        /// "switch:0,cover:0,input:0=button" (input type after '='); a null password means no auth.
        /// </summary>
        public ShellyDeviceServer(int port, string app, string name, string components, string password = null, bool webSocket = true)
        {
            _port = port;
            _app = app ?? "Pro2";
            _name = name ?? string.Empty;
            _password = string.IsNullOrEmpty(password) ? null : password;
            _webSocket = webSocket;
            _mac = "AABBCC00" + port.ToString("X4", CultureInfo.InvariantCulture);
            _id = _app.ToLowerInvariant() + "-" + _mac.ToLowerInvariant();
            foreach (string item in (components ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                _components.Add(Component.Parse(item.Trim()));
        }

        /// <summary>Time a cover takes from fully closed to fully open.</summary>
        public TimeSpan CoverTravelTime { get; set; } = TimeSpan.FromSeconds(5);

        /// <summary>RPC method names handled so far, in order.</summary>
        public IReadOnlyList<string> Calls
        {
            get { lock (_gate) return _calls.ToList(); }
        }

        /// <summary>Starts serving on http://127.0.0.1:port/.</summary>
        public void Start()
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://127.0.0.1:" + _port.ToString(CultureInfo.InvariantCulture) + "/");
            _listener.Start();
            _clock.Start();
            _mover = new Timer(_ => MoveCovers(), null, 100, 100);
            Task.Run(AcceptLoopAsync);
            Console.WriteLine("device " + _id + " (" + _app + ") on http://127.0.0.1:" + _port.ToString(CultureInfo.InvariantCulture)
                + (_password != null ? ", auth on" : string.Empty) + (_webSocket ? string.Empty : ", no websocket"));
        }

        public void Dispose()
        {
            _mover?.Dispose();
            try { _listener?.Close(); } catch (ObjectDisposedException) { }
            List<Peer> peers;
            lock (_gate) { peers = _peers.ToList(); _peers.Clear(); }
            foreach (Peer p in peers) p.Drop();
        }

        // ---------------- console actions and reads for tests ----------------

        /// <summary>Reports an input event (single_push, long_push, ...) of input:N.</summary>
        public void Press(int input, string eventName)
        {
            lock (_gate)
            {
                Component c = Get("input", input);
                Notify("NotifyEvent", new Dictionary<string, object>
                {
                    ["events"] = new List<object> { new Dictionary<string, object> { ["component"] = c.Key, ["event"] = eventName } }
                });
            }
        }

        /// <summary>Sets the state of a switch-type input.</summary>
        public void SetInput(int input, bool on)
        {
            lock (_gate)
            {
                Component c = Get("input", input);
                if (c.Type != "switch") throw new InvalidOperationException(c.Key + " is a " + c.Type + " input");
                Change(c, x => x.InputState = on);
            }
        }

        /// <summary>Turns switch:N on or off as its button on the device would.</summary>
        public void SetSwitch(int id, bool on)
        {
            lock (_gate) Change(Get("switch", id), x => x.Output = on);
        }

        public void SetTemperature(double c)
        {
            lock (_gate) Change(Get("temperature", 0), x => x.TempC = c);
        }

        public void SetHumidity(double rh)
        {
            lock (_gate) Change(Get("humidity", 0), x => x.Rh = rh);
        }

        /// <summary>Output of a switch/light/rgb/rgbw key; null for other or unknown keys.</summary>
        public bool? Output(string key)
        {
            lock (_gate) { Component c = _components.FirstOrDefault(x => x.Key == key); return c != null && c.IsOutput ? c.Output : (bool?)null; }
        }

        /// <summary>Brightness of a light/rgb/rgbw key; null for other or unknown keys.</summary>
        public double? Brightness(string key)
        {
            lock (_gate) { Component c = _components.FirstOrDefault(x => x.Key == key); return c != null && c.IsDimmable ? c.Brightness : (double?)null; }
        }

        /// <summary>Reported position (0-100) of cover:N.</summary>
        public double Position(int coverId)
        {
            lock (_gate) return Math.Round(Get("cover", coverId).Pos);
        }

        private Component Get(string kind, int id)
        {
            Component c = _components.FirstOrDefault(x => x.Kind == kind && x.Id == id);
            if (c == null) throw new ArgumentException("no " + kind + ":" + id.ToString(CultureInfo.InvariantCulture));
            return c;
        }

        // ---------------- state changes and pushes ----------------

        /// <summary>Applies a change to one component and pushes the fields that changed (caller holds _gate).</summary>
        private void Change(Component c, Action<Component> mutate)
        {
            Dictionary<string, object> before = c.Status();
            mutate(c);
            Dictionary<string, object> diff = new Dictionary<string, object>();
            foreach (KeyValuePair<string, object> kv in c.Status())
                if (Json(kv.Value) != Json(before[kv.Key])) diff[kv.Key] = kv.Value;
            if (diff.Count > 0) Notify("NotifyStatus", new Dictionary<string, object> { [c.Key] = diff });
        }

        /// <summary>Queues a notification to every subscribed socket (caller holds _gate).</summary>
        private void Notify(string method, Dictionary<string, object> parameters)
        {
            // Pushes here carry only method and params. A real device also sends src and dst, and
            // puts a ts timestamp inside params.
            foreach (Peer p in _peers.Where(x => x.Subscribed))
                p.Send(Json(new Dictionary<string, object> { ["method"] = method, ["params"] = parameters }));
        }

        private void MoveCovers()
        {
            lock (_gate)
            {
                double now = _clock.Elapsed.TotalSeconds;
                double step = (now - _lastTick) * 100.0 / Math.Max(0.01, CoverTravelTime.TotalSeconds);
                _lastTick = now;
                foreach (Component c in _components.Where(x => x.Target != null).ToList())
                    Change(c, x =>
                    {
                        double target = x.Target.Value;
                        x.Pos = x.Pos < target ? Math.Min(target, x.Pos + step) : Math.Max(target, x.Pos - step);
                        if (x.Pos == target) x.Halt();
                    });
            }
        }

        private static string Json(object value)
        {
            return JsonSerializer.Serialize(value, JsonOptions);
        }

        // ---------------- HTTP ----------------

        private async Task AcceptLoopAsync()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync().ConfigureAwait(false); }
                catch (Exception) { return; }  // listener closed
                _ = Task.Run(() => ServeAsync(ctx));
            }
        }

        private async Task ServeAsync(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            string path = req.Url.AbsolutePath;
            try
            {
                // While rebooting, this stub answers every request with a 503 JSON error. A real
                // device is off the network during that time and answers nothing.
                if (DateTime.UtcNow < _downUntil) { Reply(ctx, 503, Error(503, "rebooting")); return; }
                if (path == "/shelly") { Reply(ctx, 200, Json(Info())); return; }
                if (path == "/rpc" && req.IsWebSocketRequest)
                {
                    if (_webSocket) await RunSocketAsync(ctx).ConfigureAwait(false);
                    else Reply(ctx, 404, Error(404, "websocket disabled"));
                    return;
                }
                // Only GET /rpc/<Method> with query arguments is served here. A real device also
                // takes JSON-RPC frames posted to /rpc, which this stub answers with 404.
                if (!path.StartsWith("/rpc/", StringComparison.Ordinal) || path.Length == 5) { Reply(ctx, 404, Error(404, "not found")); return; }
                if (_password != null && !CheckHttpAuth(req))
                {
                    ctx.Response.AddHeader("WWW-Authenticate", "Digest qop=\"auth\", realm=\"" + _id + "\", nonce=\""
                        + NewNonce().ToString(CultureInfo.InvariantCulture) + "\", algorithm=SHA-256");
                    Reply(ctx, 401, Error(401, "unauthorized"));
                    return;
                }
                Dictionary<string, string> p = new Dictionary<string, string>();
                foreach (string k in req.QueryString.AllKeys.Where(k => k != null)) p[k] = req.QueryString[k];
                try { Reply(ctx, 200, Json(Call(Uri.UnescapeDataString(path.Substring(5)), p, "http"))); }
                catch (RpcException e) { Reply(ctx, e.Http, Error(e.Code, e.Message)); }
            }
            catch (Exception)
            {
                try { ctx.Response.Abort(); } catch (Exception) { }
            }
        }

        private static void Reply(HttpListenerContext ctx, int status, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        private static string Error(int code, string message)
        {
            return Json(new Dictionary<string, object> { ["code"] = code, ["message"] = message });
        }

        /// <summary>Records, prints and runs one RPC.</summary>
        private object Call(string method, Dictionary<string, string> p, string via)
        {
            lock (_gate)
            {
                _calls.Add(method);
                Console.WriteLine("rpc " + method + " " + string.Join("&", p.Select(kv => kv.Key + "=" + kv.Value)) + " (" + via + ")");
                return Dispatch(method, p);
            }
        }

        private void Reboot()
        {
            List<Peer> peers;
            lock (_gate)
            {
                _downUntil = DateTime.UtcNow + RebootTime;
                _nonces.Clear();
                peers = _peers.ToList();
                _peers.Clear();
            }
            Console.WriteLine("rebooting");
            foreach (Peer p in peers) p.Drop();
        }

        // ---------------- WebSocket ----------------

        private async Task RunSocketAsync(HttpListenerContext ctx)
        {
            HttpListenerWebSocketContext wsc = await ctx.AcceptWebSocketAsync(null).ConfigureAwait(false);
            Peer peer = new Peer(ctx, wsc.WebSocket);
            lock (_gate) _peers.Add(peer);
            Task pump = peer.PumpAsync();
            try
            {
                byte[] buffer = new byte[8192];
                MemoryStream message = new MemoryStream();
                while (true)
                {
                    WebSocketReceiveResult r = await peer.Socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    string text = Encoding.UTF8.GetString(message.ToArray());
                    message.SetLength(0);
                    HandleMessage(peer, text);
                }
            }
            catch (Exception) { }  // aborted or broken
            lock (_gate) _peers.Remove(peer);
            peer.Queue.Writer.TryComplete();
            await pump.ConfigureAwait(false);
            peer.Drop();
        }

        private void HandleMessage(Peer peer, string text)
        {
            Dictionary<string, object> reply = new Dictionary<string, object>();
            bool ok = false;
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(text))
                {
                    JsonElement root = doc.RootElement, e;
                    string method = root.TryGetProperty("method", out e) && e.ValueKind == JsonValueKind.String ? e.GetString() : string.Empty;
                    reply["id"] = root.TryGetProperty("id", out e) ? e.Clone() : (object)null;
                    if (_password != null && !(root.TryGetProperty("auth", out e) && CheckRpcAuth(e)))
                    {
                        reply["error"] = new Dictionary<string, object> { ["code"] = 401, ["message"] = Json(new Dictionary<string, object>
                            { ["nonce"] = NewNonce(), ["nc"] = 1, ["realm"] = _id }) };
                    }
                    else
                    {
                        Dictionary<string, string> p = new Dictionary<string, string>();
                        if (root.TryGetProperty("params", out e) && e.ValueKind == JsonValueKind.Object)
                            foreach (JsonProperty prop in e.EnumerateObject())
                                p[prop.Name] = prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() : prop.Value.GetRawText();
                        try
                        {
                            reply["result"] = Call(method, p, "ws");
                            ok = true;
                        }
                        catch (RpcException x)
                        {
                            reply["error"] = new Dictionary<string, object> { ["code"] = x.Code, ["message"] = x.Message };
                        }
                    }
                    lock (_gate)
                    {
                        // Replies here hold only id and result or error. They lack the src and dst
                        // fields that a real device adds to each answer.
                        peer.Send(Json(reply));
                        // A socket that made a successful request gets the pushes from now on.
                        if (ok) peer.Subscribed = true;
                    }
                }
            }
            catch (JsonException) { }  // not JSON: ignored
        }

        /// <summary>One WebSocket client; everything it is sent goes through one ordered queue.</summary>
        private sealed class Peer
        {
            private readonly HttpListenerContext _context;

            public Peer(HttpListenerContext context, WebSocket socket) { _context = context; Socket = socket; }

            public WebSocket Socket { get; }
            public Channel<string> Queue { get; } = Channel.CreateUnbounded<string>();
            public bool Subscribed { get; set; }

            public void Send(string text) { Queue.Writer.TryWrite(text); }

            /// <summary>Cuts the connection as a power loss would.</summary>
            public void Drop()
            {
                Socket.Abort();
                try { _context.Response.Abort(); } catch (Exception) { }
            }

            public async Task PumpAsync()
            {
                try
                {
                    await foreach (string text in Queue.Reader.ReadAllAsync().ConfigureAwait(false))
                        await Socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception) { }  // socket gone
            }
        }

        // ---------------- digest auth ----------------

        private long NewNonce()
        {
            lock (_gate)
            {
                long nonce = _random.Next(100000000, int.MaxValue);
                _nonces.Add(nonce);
                return nonce;
            }
        }

        private bool NonceValid(string text)
        {
            long nonce;
            lock (_gate) return long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out nonce) && _nonces.Contains(nonce);
        }

        /// <summary>Checks "Authorization: Digest ..." of an HTTP request.</summary>
        private bool CheckHttpAuth(HttpListenerRequest req)
        {
            string header = req.Headers["Authorization"];
            if (header == null || !header.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase)) return false;
            Dictionary<string, string> f = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in Regex.Matches(header.Substring(7), "(\\w+)\\s*=\\s*(?:\"([^\"]*)\"|([^,\\s]*))"))
                f[m.Groups[1].Value] = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
            Func<string, string> get = k => f.TryGetValue(k, out string v) ? v : string.Empty;
            if (get("username") != "admin" || get("realm") != _id || get("qop") != "auth" || !NonceValid(get("nonce"))) return false;
            if (f.ContainsKey("algorithm") && !string.Equals(get("algorithm"), "SHA-256", StringComparison.OrdinalIgnoreCase)) return false;
            // The uri in the header must be the one requested.
            if (Uri.UnescapeDataString(get("uri")) != Uri.UnescapeDataString(req.RawUrl)) return false;
            return get("response").ToLowerInvariant() == Digest(get("nonce"), get("nc"), get("cnonce"), "GET:" + get("uri"));
        }

        /// <summary>Checks the "auth" object of a WebSocket request (nc 1, the dummy HA2).</summary>
        private bool CheckRpcAuth(JsonElement auth)
        {
            if (auth.ValueKind != JsonValueKind.Object) return false;
            Func<string, string> get = k => auth.TryGetProperty(k, out JsonElement v) ? Plain(v) : string.Empty;
            if (get("username") != "admin" || get("realm") != _id || !NonceValid(get("nonce"))) return false;
            if (auth.TryGetProperty("algorithm", out JsonElement alg) && get("algorithm") != "SHA-256") return false;
            return get("response").ToLowerInvariant() == Digest(get("nonce"), "1", get("cnonce"), "dummy_method:dummy_uri");
        }

        /// <summary>A JSON value as hashed: strings as they are, integral numbers without decimals.</summary>
        private static string Plain(JsonElement v)
        {
            if (v.ValueKind == JsonValueKind.String) return v.GetString();
            if (v.ValueKind != JsonValueKind.Number) return v.GetRawText();
            double d = v.GetDouble();
            return d == Math.Floor(d) && Math.Abs(d) < 1e15 ? ((long)d).ToString(CultureInfo.InvariantCulture) : v.GetRawText();
        }

        private string Digest(string nonce, string nc, string cnonce, string a2)
        {
            return Sha256(Sha256("admin:" + _id + ":" + _password) + ":" + nonce + ":" + nc + ":" + cnonce + ":auth:" + Sha256(a2));
        }

        private static string Sha256(string text)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }
    }
}
