/*
 * Unit tests for EvvoNiaLicense that run it against a queued fake HTTP transport and a scheduler
 * whose timers fire only on demand. Each test builds a fresh license through New, queues server
 * answers, then drives it with SetLicenseKey, CheckNow or a named timer firing. Awaiting LastCheck
 * or LastReport lets each asynchronous request finish before the test reads IsValid, Status and
 * the localized Text. Because the answers are dequeued in order, every test must queue exactly as
 * many answers as the requests it causes.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvvoNia.Crestron.Licensing;
using Xunit;

namespace EvvoNia.Tests
{
    public sealed class LicenseTests
    {
        /// <summary>
        /// Every request URL asserted below starts with this base followed by the configured script
        /// name.
        /// </summary>
        private const string Base = "https://license.example/";
        private const string Mac = "00:10:7F:00:00:01";
        /// <summary>
        /// These names must match the names the license passes to ILicenseScheduler.Start, because
        /// Fire looks timers up by name.
        /// </summary>
        private const string TrialTimer = "LicenseTrialTimer";
        private const string RetryTimer = "LicenseRetryTimer";
        private const string ReportTimer = "LicenseReportTimer";

        /// <summary>
        /// Both fakes are per test instance, and xUnit creates a new instance for each test, so
        /// queued answers and timers never carry over between tests.
        /// </summary>
        private readonly FakeTransport _net = new FakeTransport();
        private readonly FakeScheduler _timers = new FakeScheduler();

        private sealed class Host : ILicenseHost
        {
            public string InstanceId { get { return "inst1"; } }
            public string Mac { get { return LicenseTests.Mac; } }
            public string SystemVersion { get { return "3.0"; } }
            public string SystemType { get { return "MC4"; } }
            public string ProjectName { get { return "Casa"; } }
        }

        /// <summary>Answers from a queue and records the URLs asked for.</summary>
        private sealed class FakeTransport : ILicenseTransport
        {
            public readonly Queue<LicenseHttpResponse> Answers = new Queue<LicenseHttpResponse>();
            public readonly List<string> Urls = new List<string>();

            /// <summary>
            /// Status defaults to 200, so Add(body) queues a successful answer and only the body
            /// decides the outcome.
            /// </summary>
            public void Add(string body, int status = 200)
            {
                Answers.Enqueue(new LicenseHttpResponse { StatusCode = status, Body = body });
            }

            public Task<LicenseHttpResponse> GetAsync(string url, CancellationToken token)
            {
                Urls.Add(url);
                // Queue.Dequeue throws when the queue is empty, so a request the test did not plan
                // for fails the test instead of hanging.
                return Task.FromResult(Answers.Dequeue());
            }
        }

        /// <summary>Timers that run only when the test fires them.</summary>
        private sealed class FakeScheduler : ILicenseScheduler
        {
            /// <summary>
            /// Each entry holds the interval, whether it repeats, and the callback; Start under an
            /// existing name overwrites the entry, so a restarted timer replaces the old one.
            /// </summary>
            public readonly Dictionary<string, Tuple<TimeSpan, bool, Action>> Timers = new Dictionary<string, Tuple<TimeSpan, bool, Action>>();

            public void Start(string name, TimeSpan interval, bool repeat, Action callback) { Timers[name] = Tuple.Create(interval, repeat, callback); }
            public void Stop(string name) { Timers.Remove(name); }
            public bool IsRunning(string name) { return Timers.ContainsKey(name); }
            public void Dispose() { }

            public void Fire(string name)
            {
                var timer = Timers[name];
                // A one-shot timer is removed before its callback runs, so a callback that
                // restarts the same timer, as retries do, keeps that new entry instead of losing
                // it afterwards.
                if (!timer.Item2) Timers.Remove(name);
                timer.Item3();
            }
        }

        /// <summary>
        /// Passing a store lets a test reuse persisted state across two license objects; without
        /// one, each license gets its own empty MemoryLicenseStore.
        /// </summary>
        private EvvoNiaLicense New(ILicenseStore store = null)
        {
            // Only the "shelly" product has a ProductKey, and the OK answers below are judged
            // against the driver id "shelly"; TrialHoursDefault of 25 is the starting trial length
            // the tests count down from.
            var config = new LicenseConfig
            {
                BaseUrl = Base,
                CheckScript = "verificar.php",
                ActivateScript = "ativar.php",
                ReportScript = "relatorio.php",
                DriverVersion = "1.0.0",
                DriverClass = "shelly",
                PersistKey = "tests",
                TrialHoursDefault = 25,
                Products = new Dictionary<string, LicenseProduct>
                {
                    ["shelly"] = new LicenseProduct { ProductKey = "SHELLY", Capabilities = new[] { "shelly" } },
                    ["shelly-pro"] = new LicenseProduct { Capabilities = new[] { "shelly", "pro" } },
                },
            };
            return new EvvoNiaLicense(config, new Host(), null, store ?? new MemoryLicenseStore(), _net, _timers);
        }

        private static string Ok(string driverId)
        {
            // Builds the smallest answer the tests treat as a valid license: status ok, a driver
            // id and an INSTANCE type.
            return "{\"status\":\"ok\",\"driver_id\":\"" + driverId + "\",\"type\":\"INSTANCE\"}";
        }

        /// <summary>
        /// Produces a license already validated by one OK check, with no retry timer running, which
        /// the failure tests then push into error states.
        /// </summary>
        private async Task<EvvoNiaLicense> Licensed()
        {
            var license = New();
            _net.Add(Ok("shelly"));
            license.SetLicenseKey("KEY-1");
            await license.LastCheck;
            Assert.True(license.IsValid && !license.Status.IsTrial);
            return license;
        }

        [Fact]
        public void FreshStoreRunsTrialUntilItExpiresForGood()
        {
            var store = new MemoryLicenseStore();
            var license = New(store);
            license.SetLicenseKey("");
            Assert.True(license.IsValid && license.Status.IsTrial);
            Assert.True(license.HasCapability("pro"));
            // At 25 hours the text shows days, and after one firing the remaining 24 hours show as
            // hours, so each trial tick removes one hour.
            Assert.Equal("Teste: 2 dias restantes", license.Text);
            _timers.Fire(TrialTimer);
            Assert.Equal("Teste: 24 horas restantes", license.Text);
            // The first firing plus these 24 make 25, which uses up the whole trial and stops the
            // trial timer.
            for (var i = 0; i < 24; i++) _timers.Fire(TrialTimer);
            Assert.False(license.IsValid);
            Assert.Equal("Licença inativa - Período de teste expirado", license.Text);
            Assert.False(_timers.IsRunning(TrialTimer));

            // A second license on the same store stays expired, so the expired state is persisted
            // and an empty key does not restart the trial.
            var again = New(store);
            again.SetLicenseKey("");
            Assert.False(again.IsValid);
            Assert.Equal("Licença inativa - Período de teste expirado", again.Text);
        }

        [Fact]
        public async Task OkAnswerNeedsConfiguredDriverIdAndGrantsItsCapabilities()
        {
            var license = New();
            // A driver id that matches no configured product is treated as an incomplete answer;
            // the license stays in trial and schedules a retry.
            _net.Add(Ok("other"));
            license.SetLicenseKey("KEY-1");
            await license.LastCheck;
            Assert.True(license.Status.IsTrial);
            Assert.Equal("Teste: 2 dias restantes - Chave não validada: Resposta incompleta do servidor", license.Text);

            _net.Add(Ok("shelly"));
            _timers.Fire(RetryTimer);
            await license.LastCheck;
            Assert.True(license.IsValid && !license.Status.IsTrial);
            Assert.True(license.HasCapability("shelly"));
            // The validated product grants only its own capabilities, while the trial before it
            // granted "pro" as well.
            Assert.False(license.HasCapability("pro"));
            Assert.Equal("Licença ativa", license.Text);
        }

        [Fact]
        public async Task NeedsActivationSendsTheLicenseCode()
        {
            var license = New();
            // Two answers are queued because an "activate" status makes the license send a second
            // request to the activation script.
            _net.Add("{\"status\":\"activate\",\"driver_id\":\"shelly\",\"type\":\"INSTANCE\"}");
            _net.Add(Ok("shelly"));
            license.SetLicenseKey("KEY-1");
            await license.LastCheck;
            // The expected activation code is the uppercase hex MD5 of a fixed prefix, the host
            // MAC, the driver class and the instance id, joined with "|".
            var code = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes("BrivoTo-Crestron|" + Mac + "|shelly|inst1")));
            Assert.StartsWith(Base + "verificar.php?chave=KEY-1&", _net.Urls[0]);
            Assert.StartsWith(Base + "ativar.php?chave=KEY-1&", _net.Urls[1]);
            Assert.Contains("&chaveoff=" + code + "&", _net.Urls[1]);
            Assert.True(license.IsValid && !license.Status.IsTrial);
        }

        [Fact]
        public async Task RevokedValidatedKeyGoesOffOnTheSecondAnswer()
        {
            var license = await Licensed();
            const string revoked = "{\"status\":\"revoked\",\"text\":\"Erro: Chave revogada!\"}";
            _net.Add(revoked);
            license.CheckNow();
            await license.LastCheck;
            // A single revoked answer does not yet invalidate a validated key; it only schedules a
            // confirmation check 60 minutes later.
            Assert.True(license.IsValid);
            Assert.Equal(TimeSpan.FromMinutes(60), _timers.Timers[RetryTimer].Item1);
            Assert.Equal("Licença ativa - Servidor respondeu: Chave revogada; confirmando em 60 min", license.Text);

            _net.Add(revoked);
            _timers.Fire(RetryTimer);
            await license.LastCheck;
            // The second revoked answer, delivered by the retry timer, confirms the revocation and
            // turns the license off.
            Assert.False(license.IsValid);
            Assert.Equal("Licença inativa - Chave revogada", license.Text);
        }

        [Fact]
        public async Task FailedChecksKeepTheLicenseAndBackOff()
        {
            var license = await Licensed();
            var failures = new[]
            {
                Tuple.Create(new LicenseHttpResponse { Error = "connection refused" }, 5, "Sem conexão com o servidor"),
                Tuple.Create(new LicenseHttpResponse { StatusCode = 500 }, 60, "Erro HTTP 500"),
                Tuple.Create(new LicenseHttpResponse { StatusCode = 200, Body = "[1]" }, 360, "Resposta inválida do servidor"),
                Tuple.Create(new LicenseHttpResponse { StatusCode = 200, Body = "{}" }, 360, "Resposta incompleta do servidor"),
            };
            foreach (var f in failures)
            {
                _net.Answers.Enqueue(f.Item1);
                // The first failure has no retry timer yet, so CheckNow starts it; every later
                // failure arrives through the retry that the previous one scheduled.
                if (_timers.IsRunning(RetryTimer)) _timers.Fire(RetryTimer);
                else license.CheckNow();
                await license.LastCheck;
                // No kind of failed check invalidates an already validated license; only the retry
                // delay and the text change.
                Assert.True(license.IsValid);
                Assert.Equal(TimeSpan.FromMinutes(f.Item2), _timers.Timers[RetryTimer].Item1);
                Assert.Equal("Licença ativa - Falha na verificação: " + f.Item3 + "; nova tentativa em " + f.Item2 + " min", license.Text);
            }
        }

        [Fact]
        public async Task ReportBlocksAndRestoresTheTrialAndShowsAnUpdate()
        {
            var license = New();
            license.SetLicenseKey("");
            // The report timer sends usage reports; a "blocked" trial answer disables the trial
            // even though hours remain.
            _net.Add("{\"ok\":1,\"trial\":\"blocked\"}");
            _timers.Fire(ReportTimer);
            await license.LastReport;
            Assert.False(license.IsValid);
            Assert.True(license.IsTrialBlocked);
            Assert.Equal("Licença inativa - Período de teste bloqueado", license.Text);

            _net.Add("{\"ok\":1,\"trial\":\"allowed\",\"versao_nova\":\"2.0.0\",\"pagina\":\"https://drivers.example/shelly\"}");
            _timers.Fire(ReportTimer);
            await license.LastReport;
            // Urls[1] is the second report, since SetLicenseKey("") sent no request; it carries
            // the blocked state and the 25 trial hours that are left.
            Assert.Contains("estado=TRIAL_BLOCKED&trial_horas=25&", _net.Urls[1]);
            Assert.True(license.Status.IsTrial);
            Assert.Equal(25, license.Status.TrialHoursLeft);
            // An allowed answer restores the trial with its hours intact, and a newer version with
            // its page is appended to the status text.
            Assert.Equal("Teste: 2 dias restantes | Nova versão disponível: 2.0.0 - https://drivers.example/shelly", license.Text);
        }

        [Fact]
        public void SetLocaleSwitchesTheTexts()
        {
            var license = New();
            license.SetLicenseKey("");
            // SetLocale recomputes Text immediately, without a new check, and switching back gives
            // the original Portuguese text.
            license.SetLocale("en-US");
            Assert.Equal("Trial: 2 days left", license.Text);
            license.SetLocale("pt-BR");
            Assert.Equal("Teste: 2 dias restantes", license.Text);
        }
    }
}
