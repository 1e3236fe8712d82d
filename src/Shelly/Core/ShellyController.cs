/*
 * Keeps one background session per listed host for Shelly Gen2+ devices and exposes their state
 * through events. SetHosts creates or stops sessions. Each session's RunAsync loop reads the
 * device over HTTP, then tries a WebSocket for pushed status with a polling watchdog, and falls
 * back to HTTP polling until SocketRetry has passed. All incoming status goes through ApplyStatus
 * into the shared device object and out as StatusChanged or ConnectionChanged. _lock guards the
 * session list and the known-device map, a lock on each device guards its parsed state, and a lock
 * on each session guards its digest challenge. Commands find a session by MAC, so they only work
 * on a device whose read has succeeded and that is online.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EvvoNia.Shelly.Core
{
    // Um controlador faz tudo o que a integração amarrada precisa: sondar os
    // dispositivos, manter o status em tempo real aberto (WebSocket,
    // com consulta periódica de sobra) e enviar comandos.
    //
    // Cada dispositivo tem uma sessão própria — uma task, uma conexão, uma
    // identidade e um timeout próprios. Um dispositivo lento ou morto não pode
    // atrasar nem derrubar os outros.
    public sealed class ShellyController : IDisposable
    {
        /// <summary>
        /// Carries both the plain /shelly read and every RPC call; Dispose disposes it only if it
        /// also implements IDisposable.
        /// </summary>
        readonly IShellyHttp _http;
        /// <summary>
        /// Asked for a new connection on each WebSocket attempt of a session.
        /// </summary>
        readonly IShellySocketFactory _sockets;
        /// <summary>
        /// Never null after construction, so callers invoke it without checks.
        /// </summary>
        readonly Action<string> _log;

        /// <summary>
        /// Once set by Dispose, SetHosts returns without starting anything.
        /// </summary>
        bool _disposed;
        readonly object _lock = new object();
        /// <summary>
        /// Kept in the order of the last host list passed to SetHosts, and guarded by _lock.
        /// </summary>
        readonly List<Session> _sessions = new List<Session>();
        /// <summary>
        /// Device objects keyed by IP, case-insensitive, so a host that comes back to the list
        /// keeps the same object and its parsed data.
        /// </summary>
        readonly Dictionary<string, ShellyDevice> _known =
            new Dictionary<string, ShellyDevice>(StringComparer.OrdinalIgnoreCase);

        // Condição de uso: sem licença os dispositivos são observados, mas não
        // aceitam comandos. O provedor avalia a cada comando.
        public Func<bool> CommandsAllowed { get; set; } = () => true;

        /// <summary>
        /// Used both for HTTP digest answers and for the WebSocket auth block; when it is empty, a
        /// 401 is reported as "pede senha".
        /// </summary>
        public string Password { get; set; } = string.Empty;
        /// <summary>
        /// Pause between HTTP polls while the session has no push.
        /// </summary>
        public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Period of the watchdog poll that runs while a WebSocket is open.
        /// </summary>
        public TimeSpan PushCheckInterval { get; set; } = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Wait after a failed read or an unexpected exception before the session tries again.
        /// </summary>
        public TimeSpan RetryDelay { get; set; } = TimeSpan.FromSeconds(15);
        /// <summary>
        /// How long HTTP polling lasts before the session goes back to a full read and tries the
        /// WebSocket again.
        /// </summary>
        public TimeSpan SocketRetry { get; set; } = TimeSpan.FromSeconds(120);
        /// <summary>
        /// When false, the poll loop's deadline is ignored and the session polls until it fails or
        /// is stopped.
        /// </summary>
        public bool UseWebSocket { get; set; } = true;
        /// <summary>
        /// Sent as "src" on every WebSocket request.
        /// </summary>
        public string ClientId { get; set; } = "crestron_evvonia";

        public ShellyController(IShellyHttp http, IShellySocketFactory sockets, Action<string> log)
        {
            _http = http;
            _sockets = sockets;
            // A null logger is replaced with a no-op.
            _log = log ?? (_ => { });
        }

        // A lista muda — o catálogo é reescrito; estado muda — a propriedade e
        // o feedback são atualizados.
        public event Action DevicesChanged;
        /// <summary>
        /// The list holds the component keys reported as changed; after a full read it holds every
        /// component key of the device.
        /// </summary>
        public event Action<ShellyDevice, IReadOnlyList<string>> StatusChanged;
        // Online, erro, push ou sinal de um dispositivo mudou.
        public event Action<ShellyDevice> ConnectionChanged;
        /// <summary>
        /// Raised once for each event parsed from a NotifyEvent message, so it only fires while a
        /// WebSocket is open.
        /// </summary>
        public event Action<ShellyDevice, ShellyInputEvent> InputEvent;

        // Dispositivos já conhecidos, por IP; reaproveitados quando o host
        // entra na lista.
        public void Load(IEnumerable<ShellyDevice> devices)
        {
            // Fills the map only; no session starts until SetHosts lists the IP.
            lock (_lock)
            {
                foreach (var d in devices ?? Enumerable.Empty<ShellyDevice>())
                {
                    // Entries that are null or have no IP are skipped; a later entry with the same
                    // IP replaces an earlier one.
                    if (d != null && !string.IsNullOrEmpty(d.Ip)) _known[d.Ip] = d;
                }
            }
        }

        // Liga só os IPs da lista; o resto é soltado (e seu catálogo esvaziado).
        public void SetHosts(IEnumerable<string> hosts)
        {
            // Trims, drops blanks and removes case-insensitive duplicates, keeping first-seen
            // order. For example [" hostA", "HOSTA", "", null] becomes ["hostA"].
            var wanted = (hosts ?? Enumerable.Empty<string>())
                .Select(h => (h ?? string.Empty).Trim())
                .Where(h => h.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var stopped = new List<Session>();
            var started = new List<Session>();
            bool changed;
            lock (_lock)
            {
                if (_disposed) return;

                // Sessions whose host is gone are only collected here; they are stopped after the
                // lock is released.
                foreach (var s in _sessions.Where(s => !wanted.Contains(s.Host, StringComparer.OrdinalIgnoreCase)).ToList())
                {
                    _sessions.Remove(s);
                    stopped.Add(s);
                }

                var next = new List<Session>();
                foreach (var host in wanted)
                {
                    // An existing session is kept as it is, so its task, stored challenge and open
                    // socket carry on.
                    var session = _sessions.FirstOrDefault(x => string.Equals(x.Host, host, StringComparison.OrdinalIgnoreCase));
                    if (session == null)
                    {
                        ShellyDevice known;
                        // A new session reuses the known object for that IP, or creates a fresh
                        // device. Either way it starts offline until its first read succeeds.
                        var device = _known.TryGetValue(host, out known) ? known : new ShellyDevice(host);
                        device.Online = false;
                        session = new Session(host, device);
                        started.Add(session);
                    }
                    next.Add(session);
                }

                // Only additions and removals count. A pure reorder changes the order of Devices
                // without raising DevicesChanged.
                changed = stopped.Count > 0 || started.Count > 0;
                _sessions.Clear();
                _sessions.AddRange(next);

                // Known devices for hosts no longer listed are forgotten, so re-adding such a host
                // later starts from a new object.
                foreach (var h in _known.Keys.Where(k => !wanted.Contains(k, StringComparer.OrdinalIgnoreCase)).ToList())
                    _known.Remove(h);
            }

            // Stopping, starting and the event all happen outside _lock, so handlers and
            // cancellation callbacks never run while it is held.
            foreach (var s in stopped) s.Stop();
            foreach (var s in started) s.Loop = Task.Run(() => RunAsync(s));
            if (changed) DevicesChanged?.Invoke();
        }

        // Instantâneo dos dispositivos que estão na lista, na ordem dela.
        public IReadOnlyList<ShellyDevice> Devices
        {
            // The list is a copy, but the device objects in it are the live ones the sessions
            // update.
            get { lock (_lock) return _sessions.Select(s => s.Device).ToList(); }
        }

        public ShellyDevice FindByMac(string mac)
        {
            // Returns the first listed device whose MAC matches, or null; a device that has not
            // been read yet cannot match.
            lock (_lock)
                return _sessions.Select(s => s.Device).FirstOrDefault(d => string.Equals(d.Mac, mac, StringComparison.OrdinalIgnoreCase));
        }

        // Pede a todos para reobter sua configuração e seu status; cada um faz
        // isso na própria task, sem segurar os outros.
        public void Refresh()
        {
            List<Session> sessions;
            // Copies the list under the lock and signals the sessions after releasing it.
            lock (_lock) sessions = _sessions.ToList();
            foreach (var s in sessions)
            {
                // The flag is set before Wake so that the woken loop sees it. In the poll loop it
                // breaks back to a full read; in the watchdog it tears down the WebSocket; during
                // a retry wait the next pass reads everything anyway.
                s.FullRefresh = true;
                s.Wake();
            }
        }

        // ---------------- Comandos ----------------

        public Task<bool> SetOn(string mac, ComponentKind kind, int id, bool on)
        {
            var parameters = Params(id);
            parameters.Add(Pair("on", on));
            return Command(mac, kind, id, ShellyParser.RpcNamespace(kind) + ".Set", parameters);
        }

        public Task<bool> Toggle(string mac, ComponentKind kind, int id)
        {
            return Command(mac, kind, id, ShellyParser.RpcNamespace(kind) + ".Toggle", Params(id));
        }

        // Dimer ou cor: Set com liga e brilho, e transição se houver. Nível 0,
        // ou um componente sem brilho, só liga/desliga.
        public Task<bool> SetLevel(string mac, ComponentKind kind, int id, int level, double? transitionSeconds = null)
        {
            level = Math.Max(0, Math.Min(100, level));
            // Level is clamped first. A switch, or level 0, becomes a plain on/off. For example,
            // 150 sends brightness 100, while -5 clamps to 0 and turns the light off.
            if (kind == ComponentKind.Switch || level == 0) return SetOn(mac, kind, id, level > 0);

            var parameters = Params(id);
            parameters.Add(Pair("on", true));
            parameters.Add(Pair("brightness", level));
            // A negative transition is sent as 0.
            if (transitionSeconds.HasValue) parameters.Add(Pair("transition_duration", Math.Max(0, transitionSeconds.Value)));
            return Command(mac, kind, id, ShellyParser.RpcNamespace(kind) + ".Set", parameters);
        }

        public Task<bool> SetColor(string mac, ComponentKind kind, int id, int[] rgb, int? white = null)
        {
            var parameters = Params(id);
            parameters.Add(Pair("on", true));
            // Only the first three values are used, each clamped to 0..255, so {300, -1, 40, 9}
            // sends [255, 0, 40]. Fewer than three values leave rgb out but still turn the light
            // on.
            if (rgb != null && rgb.Length >= 3) parameters.Add(Pair("rgb", rgb.Take(3).Select(v => Math.Max(0, Math.Min(255, v))).ToArray()));
            // White is only added for Rgbw components and is clamped the same way.
            if (white.HasValue && kind == ComponentKind.Rgbw) parameters.Add(Pair("white", Math.Max(0, Math.Min(255, white.Value))));
            return Command(mac, kind, id, ShellyParser.RpcNamespace(kind) + ".Set", parameters);
        }

        public Task<bool> CoverAction(string mac, int id, string action)
        {
            // The action text is appended as given to form the method name.
            return Command(mac, ComponentKind.Cover, id, "Cover." + action, Params(id));
        }

        public Task<bool> CoverGoTo(string mac, int id, int position)
        {
            var parameters = Params(id);
            // The position is clamped to 0..100.
            parameters.Add(Pair("pos", Math.Max(0, Math.Min(100, position))));
            return Command(mac, ComponentKind.Cover, id, "Cover.GoToPosition", parameters);
        }

        public Task<bool> Reboot(string mac)
        {
            // With no kind there is no follow-up status read; the device restarts and its session
            // recovers through the normal failure path.
            return Command(mac, null, 0, "Shelly.Reboot", null);
        }

        static List<KeyValuePair<string, object>> Params(int id)
        {
            return new List<KeyValuePair<string, object>> { Pair("id", id) };
        }

        static KeyValuePair<string, object> Pair(string key, object value)
        {
            return new KeyValuePair<string, object>(key, value);
        }

        /// <summary>
        /// Returns false when the license check refuses, when no online session has this MAC, or
        /// when the RPC fails. It returns true even if the confirming status read fails.
        /// </summary>
        async Task<bool> Command(string mac, ComponentKind? kind, int id, string method, List<KeyValuePair<string, object>> parameters)
        {
            if (!CommandsAllowed())
            {
                _log("Comando " + method + " ignorado (licença)");
                return false;
            }

            Session session;
            // The lookup is by the MAC parsed from the device, not by host.
            lock (_lock) session = _sessions.FirstOrDefault(x => string.Equals(x.Device.Mac, mac, StringComparison.OrdinalIgnoreCase));
            if (session == null || !session.Device.Online) return false;

            // Uses the session's token, so removing the host cancels a command that is still in
            // flight.
            var result = await RpcAsync(session, method, parameters, session.Token).ConfigureAwait(false);
            if (result == null)
            {
                _log(session.Host + ": " + method + " falhou");
                return false;
            }

            // Sem push, confirma na hora em vez de esperar a sondagem.
            if (kind.HasValue && !session.Device.Push)
            {
                // Re-reads just the touched component and wraps it in a one-entry map keyed like a
                // full status, so ApplyStatus treats it like any other status.
                var status = await RpcAsync(session, ShellyParser.RpcNamespace(kind.Value) + ".GetStatus", Params(id), session.Token).ConfigureAwait(false);
                if (status != null)
                {
                    // The key is the kind name, a colon and the id; for id 2 it ends in ":2".
                    var key = ShellyParser.KindName(kind.Value) + ":" + id.ToString(CultureInfo.InvariantCulture);
                    ApplyStatus(session, new Dictionary<string, object> { [key] = status });
                }
            }
            return true;
        }

        // ---------------- Sessão ----------------
        //
        // ler tudo → WebSocket → (sem push) sondar até a hora de tentar o
        // WebSocket de novo.
        //
        // Ler o que é o dispositivo sempre vem primeiro: sem isso não há status
        // nem MAC. Uma falha na leitura deixa o dispositivo offline e retenta
        // depois de RetryDelay.

        async Task RunAsync(Session s)
        {
            // Each pass of the loop starts with a full read, so every path out of WebSocket or
            // polling re-reads the device.
            var token = s.Token;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // On failure the device goes offline, and the wait can be cut short by Wake,
                    // for example from Refresh.
                    if (!await ReadAllAsync(s, token).ConfigureAwait(false))
                    {
                        SetOnline(s, false);
                        await s.WaitAsync(RetryDelay).ConfigureAwait(false);
                        continue;
                    }

                    SetOnline(s, true);
                    // A socket that delivered at least one result goes straight back to a full
                    // read. A socket that failed or never worked, or UseWebSocket off, falls
                    // through to polling.
                    if ((UseWebSocket
                        && await RunSocketAsync(s, token).ConfigureAwait(false))
                        || token.IsCancellationRequested)
                        continue;

                    // Deadline after which polling stops so the WebSocket can be tried again.
                    var retrySocket = DateTime.UtcNow + SocketRetry;
                    // FullRefresh is checked after each wait. A failed poll, a refresh request or
                    // the deadline all end polling and lead back to ReadAllAsync.
                    while (!token.IsCancellationRequested && (!UseWebSocket || DateTime.UtcNow < retrySocket))
                    {
                        await s.WaitAsync(PollInterval).ConfigureAwait(false);
                        if (s.FullRefresh || !await PollAsync(s, token).ConfigureAwait(false)) break;
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception e)
                {
                    _log(s.Host + ": erro " + e.Message);
                    SetOnline(s, false);
                    // WaitAsync never throws on cancellation, so a stopped session leaves through
                    // the while condition.
                    await s.WaitAsync(RetryDelay).ConfigureAwait(false);
                }
            }
        }

        // Lê /shelly, Shelly.GetConfig e Shelly.GetStatus. Devolve
        // false a qualquer falha que não deixe o retrato completo aproveitável.
        async Task<bool> ReadAllAsync(Session s, CancellationToken token)
        {
            // Cleared at the start, so a refresh requested during this read triggers another one.
            s.FullRefresh = false;

            // Sent without authorization. Status 0 means no response and is reported as "sem
            // resposta".
            var info = await _http.GetAsync(s.Host, "/shelly", null, token).ConfigureAwait(false);
            if (info.Status != 200)
            {
                SetError(s, info.Status != 0 ? "HTTP " + info.Status.ToString(CultureInfo.InvariantCulture) : "sem resposta");
                return false;
            }

            string before;
            bool isGen2;
            // The signature is captured before the device info is applied, so any identity change
            // during this read is caught below.
            lock (s.Device)
            {
                before = s.Device.Signature;
                isGen2 = ShellyParser.ApplyDeviceInfo(s.Device, ShellyParser.ParseObject(info.Body));
            }
            if (!isGen2)
            {
                SetError(s, "não é Shelly Gen2+");
                return false;
            }

            var config = await RpcAsync(s, "Shelly.GetConfig", null, token).ConfigureAwait(false);
            // A failed RPC has already set the device error.
            if (config == null) return false;
            lock (s.Device)
            {
                ShellyParser.ApplyConfig(s.Device, config);
            }

            var status = await RpcAsync(s, "Shelly.GetStatus", null, token).ConfigureAwait(false);
            if (status == null) return false;

            bool identityChanged;
            lock (s.Device)
            {
                // Compares the signature taken before the read with the one after the info and
                // config were applied.
                identityChanged = !string.Equals(before, s.Device.Signature, StringComparison.Ordinal);
            }

            if (identityChanged)
            {
                _log(s.Host + ": " + s.Device.DisplayName + " (" + s.Device.Model + ", " + s.Device.Components.Count + " componentes)");
                // Stores the device under its host so it is reused if the host is listed again
                // later.
                lock (_lock) _known[s.Host] = s.Device;
                DevicesChanged?.Invoke();
            }

            // Clears any earlier error; this raises ConnectionChanged only if there was one.
            SetError(s, string.Empty);
            // all=true reports every component as changed, so listeners rebuild their full state
            // after each read.
            ApplyStatus(s, status, true);
            return true;
        }

        async Task<bool> PollAsync(Session s, CancellationToken token)
        {
            // A failed poll returns false and the error is left as RpcAsync set it.
            var status = await RpcAsync(s, "Shelly.GetStatus", null, token).ConfigureAwait(false);
            if (status == null) return false;
            ApplyStatus(s, status);
            return true;
        }

        // Falso = este dispositivo não traz push; a sessão cai na sondagem, e o
        // push será tentado de novo mais tarde.
        async Task<bool> RunSocketAsync(Session s, CancellationToken token)
        {
            IShellySocket socket;
            try
            {
                // A connect failure is logged and the session falls back to polling. If the
                // session was cancelled, the exception reaches RunAsync and ends the loop.
                socket = await _sockets.ConnectAsync(s.Host, token).ConfigureAwait(false);
            }
            catch (Exception e) when (!token.IsCancellationRequested)
            {
                _log(s.Host + ": WebSocket não conectou (" + e.Message + "), usando consulta periódica");
                return false;
            }
            // A null socket is treated like a failed connection, without a log entry.
            if (socket == null) return false;

            using (socket)
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // Published so that Stop can dispose the socket from another thread.
                s.Socket = socket;
                int nextId = 1;
                // Limits the authenticated retry to one, so a second 401 ends the connection.
                bool authSent = false;
                // Set on the first RPC result; it is both the proof that push works and the return
                // value.
                bool working = false;
                Task watchdog = null;
                try
                {
                    // The first GetStatus both fills the status and, through its result, confirms
                    // that push works.
                    await socket.SendAsync(Request(nextId++, "Shelly.GetStatus", null), linked.Token).ConfigureAwait(false);
                    // The watchdog starts only after the first send has succeeded.
                    watchdog = WatchSocketAsync(s, socket, linked);

                    while (!linked.IsCancellationRequested)
                    {
                        var message = await socket.ReceiveAsync(linked.Token).ConfigureAwait(false);
                        if (message == null) break;  // fechado

                        var obj = ShellyParser.ParseObject(message);
                        // Frames that are not a JSON object are ignored.
                        if (obj == null) continue;

                        // Resposta de erro
                        var error = JsonExtensions.Obj(obj, "error");
                        if (error != null)
                        {
                            // The challenge travels as JSON text inside the error message; only
                            // code 401 is retried.
                            if (JsonExtensions.Num(error, "code") == 401 && !authSent)
                            {
                                // Desafio vindo do próprio dispositivo: repete
                                // o pedido, autenticado, uma única vez.
                                var challenge = ShellyParser.ParseObject(JsonExtensions.Str(error, "message"));
                                if (challenge != null)
                                {
                                    authSent = true;
                                    // Repeats the same GetStatus, with a new id and an auth block
                                    // built from the challenge and Password.
                                    await socket.SendAsync(Request(nextId++, "Shelly.GetStatus", ShellyAuth.BuildRpcAuth(challenge, Password)), linked.Token).ConfigureAwait(false);
                                    continue;
                                }
                            }
                            // Any other error, or a 401 that cannot be answered, ends the
                            // connection; if no result came yet, the session falls back to
                            // polling.
                            _log(s.Host + ": WebSocket recusado (" + JsonExtensions.Str(error, "message") + ")");
                            break;
                        }

                        // Resposta de uma chamada RPC
                        if (obj.ContainsKey("result"))
                        {
                            // Push is marked and announced only once per connection.
                            if (!working)
                            {
                                working = true;
                                s.Device.Push = true;
                                ConnectionChanged?.Invoke(s.Device);
                            }
                            ApplyStatus(s, JsonExtensions.Obj(obj, "result"));
                            continue;
                        }

                        var method = JsonExtensions.Str(obj, "method");
                        // Both notification kinds carry a status map in params and are merged like
                        // a poll result.
                        if (method == "NotifyStatus" || method == "NotifyFullStatus")
                        {
                            // O próprio dispositivo traz o status no push.
                            ApplyStatus(s, JsonExtensions.Obj(obj, "params"));
                        }
                        else if (method == "NotifyEvent")
                        {
                            RaiseEvents(s, JsonExtensions.Obj(obj, "params"));
                        }
                    }
                }
                catch (Exception e) when (!token.IsCancellationRequested)
                {
                    // When the watchdog cancels and disposes the socket, the pending receive
                    // usually fails and is logged here.
                    _log(s.Host + ": WebSocket caiu (" + e.Message + ")");
                }
                finally
                {
                    // Cancelling the linked source and waking the session stops the watchdog. Push
                    // is reset so listeners learn the session is no longer on push.
                    linked.Cancel();
                    // Release a watchdog that is blocked in WaitAsync so it sees the cancellation
                    // at once.
                    s.Wake();
                    // Cleared so that a later Stop does not dispose a closed socket.
                    s.Socket = null;

                    if (s.Device.Push)
                    {
                        s.Device.Push = false;
                        ConnectionChanged?.Invoke(s.Device);
                    }
                }

                if (watchdog != null)
                {
                    // Waits for the watchdog to finish before returning, so no poll from this
                    // connection overlaps the next full read; its exceptions are ignored.
                    try { await watchdog.ConfigureAwait(false); } catch { }
                }
                // True sends RunAsync back to a full read; false sends it to polling.
                return working;
            }
        }

        // A cada minuto confere o status por consulta; o WebSocket pode ficar
        // mudo sem que o TCP feche.
        async Task WatchSocketAsync(Session s, IShellySocket socket, CancellationTokenSource linked)
        {
            // Counts consecutive failed polls: fail, success, fail leaves 1; fail, fail closes the
            // socket.
            int failures = 0;
            while (!linked.IsCancellationRequested)
            {
                // Wake cuts this wait short, either for a refresh or because the socket loop has
                // ended.
                await s.WaitAsync(PushCheckInterval).ConfigureAwait(false);
                if (linked.IsCancellationRequested) break;

                // Pedido de releitura: derruba o WebSocket e relê tudo.
                if (s.FullRefresh)
                {
                    linked.Cancel();
                    // Disposing the socket unblocks the pending ReceiveAsync in RunSocketAsync.
                    socket.Dispose();
                    break;
                }

                // Uses the linked token, so closing the connection also aborts a poll in progress.
                if (await PollAsync(s, linked.Token).ConfigureAwait(false)) failures = 0;
                else if (++failures >= 2)
                {
                    linked.Cancel();
                    socket.Dispose();
                    break;
                }
            }
        }

        /// <summary>
        /// Builds a request with id, src, method and an optional auth block; no params are sent.
        /// </summary>
        string Request(int id, string method, Dictionary<string, object> auth)
        {
            var req = new Dictionary<string, object>
            {
                ["id"] = (double)id,
                ["src"] = ClientId,
                ["method"] = method,
            };
            if (auth != null) req["auth"] = auth;
            return MiniJson.Serialize(req);
        }

        // Uma chamada RPC por GET, com Digest quando a senha for pedida.
        // Falha → null: o chamador não reconstrói status a partir do nada.
        async Task<Dictionary<string, object>> RpcAsync(Session s, string method, List<KeyValuePair<string, object>> parameters, CancellationToken token)
        {
            // The path is built once, and the digest for the retry is computed over that same
            // path.
            var path = ShellyParser.BuildRpcPath(method, parameters);
            // At most two attempts; the second happens only after a fresh 401 that carries a
            // challenge.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                string authorization = null;
                lock (s)
                {
                    // Each authorized request increments the nonce count. The session lock
                    // serializes commands and the loop when they call in parallel.
                    if (s.Challenge != null)
                        authorization = ShellyAuth.BuildHttpAuthorization(s.Challenge, Password, "GET", path, ++s.NonceCount, null);
                }

                var result = await _http.GetAsync(s.Host, path, authorization, token).ConfigureAwait(false);
                if (result.Status == 200)
                {
                    var data = ShellyParser.ParseObject(result.Body);
                    // A 200 whose non-empty body is neither JSON nor "null" counts as a failure
                    // without setting an error; an empty or "null" body yields an empty map.
                    if (data == null && result.Body.Trim().Length > 0 && result.Body.Trim() != "null") return null;
                    return data ?? new Dictionary<string, object>();
                }

                // Only the first attempt re-reads a challenge; a 401 without a header, or on the
                // retry, is reported as an auth error.
                if (result.Status == 401 && attempt == 0 && !string.IsNullOrEmpty(result.Authenticate))
                {
                    // Desafio vindo do dispositivo: guarda e tenta de novo.
                    lock (s)
                    {
                        s.Challenge = ShellyAuth.ParseChallenge(result.Authenticate);
                        // The nonce count restarts with each new challenge.
                        s.NonceCount = 0;
                    }
                    continue;
                }

                if (result.Status == 401)
                    SetError(s, string.IsNullOrEmpty(Password) ? "pede senha" : "senha incorreta");
                else
                    SetError(s, result.Status != 0 ? "HTTP " + result.Status.ToString(CultureInfo.InvariantCulture) : "sem resposta");
                return null;
            }
            // The loop returns on its second pass in every case, so this line is not reached.
            return null;
        }

        // Aplica um status; relata só o que de fato mudou, por componente, e
        // avisa quando o sinal de Wi-Fi mudou.
        void ApplyStatus(Session s, Dictionary<string, object> status, bool all = false)
        {
            // A missing status, such as a message without params, is ignored.
            if (status == null) return;
            IReadOnlyList<string> changed;
            int? rssi;
            lock (s.Device)
            {
                // The signal strength is captured before applying, so a change can be reported
                // after the lock is released.
                rssi = s.Device.Rssi;
                changed = ShellyParser.ApplyStatus(s.Device, status);
                // After a full read, every component is reported, whatever the parser found
                // changed.
                if (all) changed = s.Device.Components.Select(c => c.Key).ToList();
            }
            // Events are raised outside the device lock.
            if (changed.Count > 0) StatusChanged?.Invoke(s.Device, changed);
            if (rssi != s.Device.Rssi) ConnectionChanged?.Invoke(s.Device);
        }

        void RaiseEvents(Session s, Dictionary<string, object> parameters)
        {
            foreach (var ev in ShellyParser.ParseEvents(parameters)) InputEvent?.Invoke(s.Device, ev);
        }

        /// <summary>
        /// Does nothing if the state is unchanged. Going offline also drops Push, and the log line
        /// includes the current error.
        /// </summary>
        void SetOnline(Session s, bool online)
        {
            if (s.Device.Online == online) return;
            s.Device.Online = online;
            if (!online) s.Device.Push = false;
            _log(s.Host + (online ? ": online" : ": offline (" + s.Device.Error + ")"));
            ConnectionChanged?.Invoke(s.Device);
        }

        void SetError(Session s, string error)
        {
            // Does nothing if the text is the same; a null error is stored as empty.
            if (string.Equals(s.Device.Error, error, StringComparison.Ordinal)) return;
            s.Device.Error = error ?? string.Empty;
            ConnectionChanged?.Invoke(s.Device);
        }

        public void Dispose()
        {
            // Only the first call does anything. Sessions are stopped without waiting for their
            // tasks, and the known devices are kept.
            List<Session> sessions;
            lock (_lock)
            {
                if (_disposed) return;
                _disposed = true;
                sessions = _sessions.ToList();
                _sessions.Clear();
            }
            foreach (var s in sessions) s.Stop();
            (_http as IDisposable)?.Dispose();
        }

        // Um dispositivo da lista: sua task, seu cancelamento, sua autenticação
        // e seu WebSocket em curso.
        sealed class Session
        {
            // Pedido para reler tudo: o laço o vê ao fim do aguardar, e o
            // WebSocket em curso é derrubado.
            public volatile bool FullRefresh;

            /// <summary>
            /// Cancelled by Stop; this token ends RunAsync, any open socket and in-flight RPCs.
            /// </summary>
            readonly CancellationTokenSource _cts = new CancellationTokenSource();
            /// <summary>
            /// Holds at most one pending wake, so several Wake calls before a wait collapse into
            /// one early return.
            /// </summary>
            readonly SemaphoreSlim _wake = new SemaphoreSlim(0, 1);

            public Session(string host, ShellyDevice device)
            {
                Host = host;
                Device = device;
            }

            public string Host { get; }
            public ShellyDevice Device { get; }
            public Task Loop { get; set; }
            public CancellationToken Token { get { return _cts.Token; } }
            /// <summary>
            /// Digest challenge from the last HTTP 401, together with its nonce count, both guarded
            /// by a lock on the session.
            /// </summary>
            public Dictionary<string, string> Challenge { get; set; }
            public int NonceCount { get; set; }
            /// <summary>
            /// Non-null only while RunSocketAsync holds an open connection.
            /// </summary>
            public IShellySocket Socket { get; set; }

            // Acorda o laço que aguarda, sem esperar o intervalo. Se já houver
            // um pendente ele cobre os dois.
            public void Wake()
            {
                // Two callers can both see a count of 0, so the full-semaphore exception from the
                // loser is swallowed.
                try { if (_wake.CurrentCount == 0) _wake.Release(); }
                catch (SemaphoreFullException) { }
                catch (ObjectDisposedException) { }
            }

            public async Task WaitAsync(TimeSpan delay)
            {
                // Returns on a wake, on timeout or on cancellation, and never throws, so callers
                // must check the token afterwards.
                try { await _wake.WaitAsync(delay, _cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { }
                catch (ObjectDisposedException) { }
            }

            public void Stop()
            {
                // Cancels, closes any socket and marks the device offline without raising
                // ConnectionChanged.
                try { _cts.Cancel(); } catch { }
                try { Socket?.Dispose(); } catch { }
                Device.Online = false;
                Device.Push = false;
            }
        }
    }
}
