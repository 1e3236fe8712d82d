/*
 * Tests the Shelly controller core against in-memory fakes. FakeHttp answers requests by path and
 * records every path asked for. FakeSocket lets a test feed device messages in and read what the
 * controller sent. Controller tests call SetHosts, which starts asynchronous reads, so they poll
 * with WaitUntil until the device reaches the expected state, and they dispose the controller at
 * the end. The parser, query-value and JSON round-trip tests call static members directly and need
 * no controller.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using EvvoNia.Shelly.Core;
using Xunit;

namespace EvvoNia.Tests
{
    /// <summary>A fake device behind IShellyHttp: answers by path, records every request.</summary>
    internal sealed class FakeHttp : IShellyHttp
    {
        /// <summary>
        /// Concurrent because the controller's background work enqueues while the test reads. Paths
        /// are kept in call order, and the command test relies on this when it checks the last two
        /// entries.
        /// </summary>
        public readonly ConcurrentQueue<string> Paths = new ConcurrentQueue<string>();
        /// <summary>
        /// Takes host, path and authorization header. Tests replace it, even mid-test, to simulate
        /// errors, digest challenges or a host that never answers.
        /// </summary>
        public Func<string, string, string, ShellyHttpResult> Answer;

        public FakeHttp()
        {
            Answer = (host, path, auth) => Device(path);
        }

        /// <summary>
        /// "/shelly" must match exactly, but RPC paths match by prefix so that query strings are
        /// ignored. Any other path gets a 200 with an empty object. Config lists light:0 before
        /// switch:1, yet the SetHosts test expects switch:1 first, so component order does not
        /// follow config key order.
        /// </summary>
        public static ShellyHttpResult Device(string path)
        {
            if (path == "/shelly") return Ok("{\"gen\":2,\"mac\":\"AA:BB:CC:00:00:01\",\"id\":\"dev-1\",\"app\":\"Pro2\",\"model\":\"SPSW\"}");
            if (path.StartsWith("/rpc/Shelly.GetConfig")) return Ok("{\"input:0\":{\"type\":\"Button\"},\"light:0\":{\"name\":\"Lamp\"},\"switch:1\":{},\"sys\":{\"device\":{\"name\":\"Sala\"}}}");
            // input:0 has a null state, so status parsing must accept null values.
            if (path.StartsWith("/rpc/Shelly.GetStatus")) return Ok("{\"wifi\":{\"rssi\":-60},\"light:0\":{\"output\":true,\"brightness\":55},\"switch:1\":{\"output\":false},\"input:0\":{\"state\":null}}");
            if (path.StartsWith("/rpc/Light.GetStatus")) return Ok("{\"id\":0,\"output\":true,\"brightness\":40}");
            return Ok("{}");
        }

        public static ShellyHttpResult Ok(string body) { return new ShellyHttpResult(200, body); }

        /// <summary>
        /// Completes synchronously, so no real I/O is awaited. The path is recorded before Answer
        /// runs, so even failing answers are counted.
        /// </summary>
        public Task<ShellyHttpResult> GetAsync(string host, string pathAndQuery, string authorization, CancellationToken token)
        {
            Paths.Enqueue(pathAndQuery);
            return Task.FromResult(Answer(host, pathAndQuery, authorization));
        }
    }

    /// <summary>A fake RPC socket: the test writes what the device says and reads what was sent.</summary>
    internal sealed class FakeSocket : IShellySocket, IShellySocketFactory
    {
        /// <summary>
        /// Unbounded, so the test's TryWrite always succeeds. Completing the writer is how a test
        /// closes the connection.
        /// </summary>
        public readonly Channel<string> Incoming = Channel.CreateUnbounded<string>();
        public readonly ConcurrentQueue<string> Sent = new ConcurrentQueue<string>();

        /// <summary>
        /// The same object serves as both factory and socket, so every connection shares one
        /// Incoming and one Sent.
        /// </summary>
        public Task<IShellySocket> ConnectAsync(string host, CancellationToken token) { return Task.FromResult<IShellySocket>(this); }
        public Task SendAsync(string message, CancellationToken token) { Sent.Enqueue(message); return Task.CompletedTask; }
        /// <summary>
        /// WaitToReadAsync returns false only once the writer is completed and drained, so null
        /// means end of stream.
        /// </summary>
        public async Task<string> ReceiveAsync(CancellationToken token) { return await Incoming.Reader.WaitToReadAsync(token) ? await Incoming.Reader.ReadAsync(token) : null; }
        public void Dispose() { }
    }

    public class CoreTests
    {
        /// <summary>
        /// The condition is checked before the deadline, so one that already holds returns at once.
        /// Otherwise it is re-checked every 20 ms, and a TimeoutException is thrown after the given
        /// seconds. DriverTests uses it too.
        /// </summary>
        internal static void WaitUntil(Func<bool> condition, int seconds = 10)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("condition not met");
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Lowercase hex of SHA-256 over the UTF-8 text, the form the digest fields are compared
        /// in.
        /// </summary>
        private static string Sha(string text)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in SHA256.HashData(Encoding.UTF8.GetBytes(text))) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        private static ShellyController Start(FakeHttp http, IShellySocketFactory sockets, params string[] hosts)
        {
            // WebSocket use is on only when a socket factory is given, so passing null makes the
            // controller HTTP-only.
            ShellyController c = new ShellyController(http, sockets, null) { UseWebSocket = sockets != null };
            c.SetHosts(hosts);
            return c;
        }

        [Fact]
        public void SetHosts_ReadsDeviceConfigAndStatus()
        {
            FakeHttp http = new FakeHttp();
            ShellyController c = new ShellyController(http, null, null) { UseWebSocket = false };
            int listChanges = 0;
            List<string> changed = new List<string>();
            c.DevicesChanged += () => listChanges++;
            c.StatusChanged += (d, keys) => { lock (changed) changed.AddRange(keys); };
            c.SetHosts(new[] { "dev-a" });
            ShellyDevice d = c.Devices.Single();
            WaitUntil(() => d.Online);
            // "AA:BB:CC:00:00:01" is stored as "aabbcc000001": colons are stripped and letters
            // lowercased. The FindByMac check below shows that uppercase input finds the same
            // instance.
            Assert.Equal("aabbcc000001", d.Mac);
            Assert.Equal("Sala", d.Name);
            Assert.Equal(new[] { "switch:1", "light:0", "input:0" }, d.Components.Select(x => x.Key));
            // The config type "Button" is exposed lowercased as "button".
            Assert.Equal("button", d.Find("input:0").InputType);
            Assert.Equal(55, d.Find("light:0").Brightness);
            Assert.Equal(-60, d.Rssi);
            // Exactly two list-change raises have happened by the time the device is online.
            Assert.Equal(2, listChanges);
            lock (changed) Assert.Contains("switch:1", changed);
            Assert.Same(d, c.FindByMac("AABBCC000001"));
            c.Dispose();
        }

        [Theory]
        [InlineData(500, "{}", "HTTP 500")]
        [InlineData(200, "{\"gen\":1,\"mac\":\"aa\"}", "não é Shelly Gen2+")]
        public void SetHosts_BadHostStaysOfflineWithError(int status, string body, string error)
        {
            // Every path, including /shelly, gets the same reply, so identity is never read. A 500
            // gives "HTTP 500"; a gen 1 answer is rejected as not Gen2+. Known stays false in both
            // cases.
            FakeHttp http = new FakeHttp { Answer = (h, p, a) => new ShellyHttpResult(status, body) };
            ShellyController c = Start(http, null, "dev-b");
            ShellyDevice d = c.Devices.Single();
            WaitUntil(() => d.Error == error);
            Assert.False(d.Online);
            Assert.False(d.Known);
            c.Dispose();
        }

        [Fact]
        public async Task Commands_SetLevelReadsBack_BlockedAndOfflineSendNothing()
        {
            FakeHttp http = new FakeHttp();
            ShellyController c = Start(http, null, "dev-a");
            ShellyDevice d = c.Devices.Single();
            WaitUntil(() => d.Online);
            // SetLevel sends Light.Set with on=true and the level, then reads back with
            // Light.GetStatus. The fake answers brightness 40, and the component takes that
            // read-back value.
            Assert.True(await c.SetLevel(d.Mac, ComponentKind.Light, 0, 40));
            string[] paths = http.Paths.ToArray();
            Assert.Equal("/rpc/Light.Set?id=0&on=true&brightness=40", paths[paths.Length - 2]);
            Assert.Equal("/rpc/Light.GetStatus?id=0", paths[paths.Length - 1]);
            Assert.Equal(40, d.Find("light:0").Brightness);

            int count = http.Paths.Count;
            // While CommandsAllowed returns false, SetOn returns false and no request is made,
            // since the path count stays the same.
            c.CommandsAllowed = () => false;
            Assert.False(await c.SetOn(d.Mac, ComponentKind.Light, 0, true));
            Assert.Equal(count, http.Paths.Count);
            c.CommandsAllowed = () => true;
            // Load adds a saved device known only by host and MAC. SetHosts then includes that
            // host, and status 0 with a null body becomes "sem resposta". A command to this
            // offline device returns false and sends nothing.
            c.Load(new[] { new ShellyDevice("dev-off") { Mac = "ffee" } });
            http.Answer = (h, p, a) => h == "dev-off" ? new ShellyHttpResult(0, null) : FakeHttp.Device(p);
            c.SetHosts(new[] { "dev-a", "dev-off" });
            WaitUntil(() => c.FindByMac("ffee").Error == "sem resposta");
            count = http.Paths.Count;
            Assert.False(await c.SetOn("ffee", ComponentKind.Switch, 0, true));
            Assert.Equal(count, http.Paths.Count);
            c.Dispose();
        }

        [Theory]
        [InlineData("secret", "")]
        [InlineData("wrong", "senha incorreta")]
        [InlineData("", "pede senha")]
        public void Auth_DigestAnsweredOnce(string password, string error)
        {
            // Incremented with Interlocked because answers run on the controller's tasks.
            int challenges = 0;
            FakeHttp http = new FakeHttp();
            http.Answer = (host, path, auth) =>
            {
                if (path == "/shelly") return FakeHttp.Device(path);
                if (auth != null)
                {
                    // Splits the Authorization header into name/value pairs, with optional quotes,
                    // e.g. nonce="n42" gives nonce to n42.
                    Dictionary<string, string> f = Regex.Matches(auth, "(\\w+)=\"?([^\",]*)\"?").ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
                    // Expected response is SHA-256(HA1:nonce:nc:cnonce:auth:HA2), where HA1 =
                    // SHA-256("admin:dev-1:secret") and HA2 = SHA-256("GET:" + path). Only the
                    // password "secret" can match.
                    string expected = Sha(Sha("admin:dev-1:secret") + ":" + f["nonce"] + ":" + f["nc"] + ":" + f["cnonce"] + ":auth:" + Sha("GET:" + path));
                    if (f["response"] == expected && f["uri"] == path && f["username"] == "admin") return FakeHttp.Device(path);
                }
                Interlocked.Increment(ref challenges);
                // Any request without a valid digest is challenged with realm dev-1, qop auth and
                // SHA-256. The identity call to /shelly is never challenged.
                return new ShellyHttpResult(401, string.Empty, "Digest qop=\"auth\", realm=\"dev-1\", nonce=\"n42\", algorithm=SHA-256");
            };
            ShellyController c = new ShellyController(http, null, null) { UseWebSocket = false, Password = password };
            c.SetHosts(new[] { "dev-a" });
            ShellyDevice d = c.Devices.Single();
            WaitUntil(() => error.Length == 0 ? d.Online : d.Error == error);
            // One challenge, then the digest is reused with a growing nonce count.
            if (error.Length == 0) Assert.Equal(1, challenges);
            else Assert.Equal(2, challenges);
            c.Dispose();
        }

        [Fact]
        public void Socket_PushStatusEventsAndRpcAuth()
        {
            FakeSocket socket = new FakeSocket();
            FakeHttp http = new FakeHttp();
            ShellyController c = Start(http, socket, "dev-a");
            c.Password = "secret";
            ShellyDevice d = c.Devices.Single();
            List<ShellyInputEvent> events = new List<ShellyInputEvent>();
            c.InputEvent += (dev, e) => events.Add(e);
            // Waits for the first RPC before replying, so the reply below matches request id 1.
            WaitUntil(() => socket.Sent.Count == 1);
            // Replies with a 401 whose message is a JSON string holding the digest parameters. The
            // controller must resend the request with an auth object, which becomes the second
            // sent message.
            socket.Incoming.Writer.TryWrite("{\"id\":1,\"error\":{\"code\":401,\"message\":\"{\\\"auth_type\\\":\\\"digest\\\",\\\"nonce\\\":1700000000,\\\"nc\\\":1,\\\"realm\\\":\\\"dev-1\\\",\\\"algorithm\\\":\\\"SHA-256\\\"}\"}}");
            WaitUntil(() => socket.Sent.Count == 2);
            Dictionary<string, object> auth = JsonExtensions.Obj(ShellyParser.ParseObject(socket.Sent.Last()), "auth");
            // cnonce travels as a JSON number and parses as a double. It is formatted invariantly
            // to rebuild the exact text that was hashed.
            string cnonce = ((double)auth["cnonce"]).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // For socket RPC, HA2 is the fixed "dummy_method:dummy_uri", and nonce and nc come
            // from the error message.
            Assert.Equal(Sha(Sha("admin:dev-1:secret") + ":1700000000:1:" + cnonce + ":auth:" + Sha("dummy_method:dummy_uri")), auth["response"]);

            // Answers the resent request (id 2). Receiving this result marks the device as pushed
            // and applies the status.
            socket.Incoming.Writer.TryWrite("{\"id\":2,\"result\":{\"light:0\":{\"output\":false}}}");
            WaitUntil(() => d.Push);
            Assert.False(d.Find("light:0").Output);
            // A NotifyStatus carrying partial status updates only the fields it names.
            socket.Incoming.Writer.TryWrite("{\"method\":\"NotifyStatus\",\"params\":{\"light:0\":{\"output\":true,\"brightness\":10}}}");
            WaitUntil(() => d.Find("light:0").Brightness == 10);
            // Only the input event reaches InputEvent. The event for switch:1 is ignored, so the
            // count must stay at 1.
            socket.Incoming.Writer.TryWrite("{\"method\":\"NotifyEvent\",\"params\":{\"events\":[{\"component\":\"input:0\",\"event\":\"single_push\"},{\"component\":\"switch:1\",\"event\":\"x\"}]}}");
            WaitUntil(() => events.Count == 1);
            Assert.Equal("single_push", events[0].EventName);
            // The peer closing the socket leads straight to a full read, not after the push check.
            socket.Incoming.Writer.Complete();
            // Once the socket ends, the controller reads /shelly over HTTP again within three
            // seconds, making two identity requests in total.
            WaitUntil(() => http.Paths.Count(p => p == "/shelly") == 2, 3);
            c.Dispose();
        }

        [Fact]
        public void DeviceList_RoundTripsThroughJson()
        {
            ShellyDevice d = new ShellyDevice("dev-a") { Mac = "aa01", DeviceId = "x", Name = "Sala", Gen = 3, AuthEnabled = true };
            d.Components.Add(new ShellyComponent(ComponentKind.Input, 1) { Name = "Btn", InputType = "button" });
            // The device with no MAC is left out, so only one comes back.
            string json = ShellyDevice.ListToJson(new[] { d, new ShellyDevice("unknown") });
            ShellyDevice back = ShellyDevice.ListFromJson(json).Single();
            Assert.Equal(d.Signature, back.Signature);
            Assert.Equal(3, back.Gen);
            Assert.True(back.AuthEnabled);
            // JSON that is not an array, or that is malformed, yields an empty list rather than an
            // exception.
            Assert.Empty(ShellyDevice.ListFromJson("{\"ip\":\"a\"}"));
            Assert.Empty(ShellyDevice.ListFromJson("[{\"mac\":\"a\"}, 5"));
        }

        [Fact]
        public void ApplyStatus_TransitionTargetWins()
        {
            ShellyDevice d = new ShellyDevice("dev-a");
            // A config entry with a null value still creates the rgbw:0 component.
            ShellyParser.ApplyConfig(d, new Dictionary<string, object> { { "rgbw:0", null } });
            List<string> changed = ShellyParser.ApplyStatus(d, (Dictionary<string, object>)MiniJson.Parse(
                "{\"rgbw:0\":{\"output\":false,\"brightness\":10,\"white\":300,\"rgb\":[1,2,3],\"transition\":{\"target\":{\"output\":true,\"brightness\":130,\"rgb\":[260.4,-3,12.5]}}},\"cover:0\":{\"state\":\"open\"}}"));
            ShellyComponent c = d.Components.Single();
            Assert.Equal(new[] { "rgbw:0" }, changed);
            Assert.True(c.Output);
            Assert.Equal(100, c.Brightness);
            Assert.Equal(new[] { 255, 0, 12 }, c.Rgb);
            Assert.Equal(255, c.White);
            // Applying an output that is already set reports no change.
            Assert.Empty(ShellyParser.ApplyStatus(d, (Dictionary<string, object>)MiniJson.Parse("{\"rgbw:0\":{\"output\":true}}")));
        }

        public static IEnumerable<object[]> QueryValues()
        {
            // Booleans are lowercase, doubles keep three decimals, int arrays become compact JSON,
            // and strings are percent-encoded.
            yield return new object[] { true, "true" };
            yield return new object[] { 42.12345, "42.123" };
            yield return new object[] { 7, "7" };
            yield return new object[] { new[] { 255, 0, 10 }, "[255,0,10]" };
            yield return new object[] { "a b", "a%20b" };
        }

        [Theory]
        [MemberData(nameof(QueryValues))]
        public void QueryValue_Forms(object value, string expected)
        {
            Assert.Equal(expected, ShellyParser.QueryValue(value));
        }

        [Theory]
        [InlineData("LIGHT:200", true, ComponentKind.Light, 200)]
        [InlineData(":3", false, ComponentKind.Switch, 0)]
        [InlineData("fan:1", false, ComponentKind.Switch, 1)]
        public void TryParseKey_Rules(string key, bool ok, ComponentKind kind, int id)
        {
            ComponentKind k; int i;
            // The kind is case-insensitive, and id 200 is accepted. An empty kind or "fan" fails.
            // On failure the kind is Switch, yet "fan:1" still yields id 1 while ":3" yields 0.
            Assert.Equal(ok, ShellyParser.TryParseKey(key, out k, out i));
            Assert.Equal(kind, k);
            Assert.Equal(id, i);
        }
    }
}
