/*
 * Keeps one device instance's driver license in sync with a remote license service, and falls back
 * to a trial counted in hours when there is no key. The constructor loads persisted values from a
 * key-value store. Start, or SetLicenseKey before Start, arms named check-in, report and trial
 * timers and begins a check. Online checks run on a background task, and their answers are applied
 * under the _gate lock only if the object is not disposed and no newer check has begun. The main
 * transitions (CheckTrial, LicenseOn, LicenseOff) persist with SaveState and then call
 * UpdateStatus, which publishes StatusChanged and may schedule a usage report. A report's answer
 * can block or unblock the trial and can attach a new-version notice to the status text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace EvvoNia.Crestron.Licensing
{
    /// <summary>
    /// Disposable because it may create its own transport and scheduler and then owns them;
    /// injected ones are not disposed, but its named timers are stopped.
    /// </summary>
    public sealed class EvvoNiaLicense : IDisposable
    {
        /// <summary>
        /// Sent as the "lib" parameter in both the check URLs and the report URLs.
        /// </summary>
        public const string LibVersion = "crestron-1.1";

        /// <summary>
        /// Wait before rechecking after the first revoked answer for a validated key; ScheduleRetry
        /// receives it as 60 whole minutes through TotalMinutes.
        /// </summary>
        public static readonly TimeSpan RevokeRecheck = TimeSpan.FromMinutes(60);
        /// <summary>
        /// Back-off for failed checks: the first retry waits 5 minutes, the second 60, and every
        /// later one 360, because ScheduleRetry clamps its step at the array length; CancelRetry
        /// starts the ladder over.
        /// </summary>
        public static readonly int[] RetryMinutes = new[] { 5, 60, 360 };
        /// <summary>
        /// Period of the timer that rechecks a non-empty key; LicenseOn arms it again after each
        /// success.
        /// </summary>
        public static readonly TimeSpan CheckinInterval = TimeSpan.FromHours(24);
        /// <summary>
        /// Each tick of the trial timer takes one hour from _trialHours, so trial time only runs
        /// down while this object's scheduler runs.
        /// </summary>
        public static readonly TimeSpan TrialTick = TimeSpan.FromHours(1);
        /// <summary>
        /// Delay of the first report after Start, which carries the reason "inicio".
        /// </summary>
        public static readonly TimeSpan ReportFirstDelay = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Delay before a report after ReportState no longer matches the last reported state.
        /// </summary>
        public static readonly TimeSpan ReportChangeDelay = TimeSpan.FromSeconds(15);
        public static readonly TimeSpan ReportInterval = TimeSpan.FromHours(24);
        public const int RevokeConfirmations = 2;
        /// <summary>
        /// Legacy keys longer than this are never read. Current keys are "ZDL", eight hex digits,
        /// "_" and the name, so even "ActiveProductKey" makes only 28 characters.
        /// </summary>
        public const int MaxStoreKeyLength = 32;

        /// <summary>
        /// Page used in the update notice when the server's "pagina" value fails validation.
        /// </summary>
        internal const string DefaultDriversPage = "https://drivers.example/drivers/";

        /// <summary>
        /// Values persisted per instance. Their keys hash in the host InstanceId, so each instance
        /// keeps its own license.
        /// </summary>
        private static readonly string[] InstanceNames =
        {
            "Enabled", "ActivationMAC", "ValidatedKey", "LicenseType", "LicensedDriverID",
            "LicenseTarget", "IsGlobal", "ActiveProductKey", "Capabilities",
        };

        /// <summary>
        /// Trial values keyed by PersistKey alone, so every instance with the same PersistKey
        /// shares one trial counter and one block flag.
        /// </summary>
        private static readonly string[] TrialNames =
        {
            "TrialEnabled", "TrialHours", "TrialBlocked", "TrialBlkHours",
        };

        /// <summary>
        /// Scheduler timer names; Dispose stops all five by name when the scheduler was injected.
        /// </summary>
        internal const string TrialTimer = "LicenseTrialTimer";
        internal const string CheckinTimer = "LicenseCheckinTimer";
        internal const string RetryTimer = "LicenseRetryTimer";
        internal const string ReportTimer = "LicenseReportTimer";
        internal const string ReportDailyTimer = "LicenseReportDailyTimer";

        private readonly LicenseConfig _config;
        private readonly ILicenseHost _host;
        private readonly ILicenseStore _store;
        private readonly ILicenseTransport _transport;
        private readonly ILicenseScheduler _scheduler;
        /// <summary>
        /// Never null after construction, because a missing logger is replaced by a no-op.
        /// </summary>
        private readonly Action<string> _log;
        /// <summary>
        /// True when the constructor created the transport, so Dispose is the one to dispose it.
        /// </summary>
        private readonly bool _ownsTransport;
        private readonly bool _ownsScheduler;

        /// <summary>
        /// Guards every mutable field below; public members, timer callbacks and background tasks
        /// all take it before touching state.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Cancelled by Dispose; its token goes with every check, activation and report request.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        /// <summary>
        /// Persisted as "Enabled"; true both for a running trial and for a license the server
        /// accepted.
        /// </summary>
        private bool _enabled;
        /// <summary>
        /// MAC recorded by LicenseOn; MacMismatch compares it with the host's current MAC.
        /// </summary>
        private string _activationMac;
        /// <summary>
        /// True while a trial may run. CheckTrial enables the license without clearing it, which is
        /// how HasActiveLicense tells a trial from a paid license.
        /// </summary>
        private bool _trialEnabled;
        private int _trialHours;
        /// <summary>
        /// Key that last turned the license on; IsKeyValidated compares the current key against it.
        /// </summary>
        private string _validatedKey;
        private string _licenseType;
        private string _licensedDriverId;
        private string _licenseTarget;
        private bool _isGlobal;
        private string _activeProductKey;
        private HashSet<string> _capabilities = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Trial block ordered by a report answer. _trialBlockedHours keeps the hours left at that
        /// moment so UnblockTrial can restore them.
        /// </summary>
        private bool _trialBlocked;
        private int _trialBlockedHours;

        /// <summary>
        /// Cleaned key from Start or SetLicenseKey; empty means the instance runs on the trial.
        /// </summary>
        private string _licenseKey = string.Empty;
        private string _statusText = string.Empty;
        private string _summary = string.Empty;
        private string _detail = string.Empty;
        private DateTime _updatedAt;
        /// <summary>
        /// Set by Start only when no license is enabled yet. While true, BuildSummary shows the
        /// checking text and ReportIfStateChanged sends nothing.
        /// </summary>
        private bool _checking;
        /// <summary>
        /// Revoked answers counted for the validated key; LicenseOn, LicenseOff and SetLicenseKey
        /// reset it.
        /// </summary>
        private int _revokeStrikes;
        private int _retryStep;
        /// <summary>
        /// Raised for each online check. A background result carrying an older number is dropped,
        /// so only the newest check changes state.
        /// </summary>
        private int _checkSeq;
        private bool _started;
        private bool _disposed;
        /// <summary>
        /// True while a report request is in flight; Report ignores calls until RunReportAsync
        /// clears it.
        /// </summary>
        private bool _reporting;
        /// <summary>
        /// State last sent, or recorded by a skipped report. It stays null until the first Report,
        /// which keeps ReportIfStateChanged quiet until then.
        /// </summary>
        private string _reportedState;
        /// <summary>
        /// Reason the next ReportTimer firing sends: "inicio" after Start, "estado" after a state
        /// change.
        /// </summary>
        private string _reportReason = "inicio";
        /// <summary>
        /// Notice text from SetUpdateNotice, appended by ComposeFull; the version beside it
        /// prevents showing the same version twice.
        /// </summary>
        private string _updateNotice = string.Empty;
        private string _updateNoticeVersion = string.Empty;
        private LicenseMessages _msg;

        /// <summary>
        /// Raised synchronously from UpdateStatus while _gate is held; an exception from a handler
        /// is logged and not propagated.
        /// </summary>
        public event Action<LicenseStatus> StatusChanged;

        /// <summary>Último check no servidor (útil para diagnósticos e testes).</summary>
        public Task LastCheck { get; private set; } = Task.CompletedTask;

        /// <summary>Último relatório de uso no servidor (útil para diagnósticos e testes).</summary>
        public Task LastReport { get; private set; } = Task.CompletedTask;

        public EvvoNiaLicense(
            LicenseConfig config,
            ILicenseHost host,
            Action<string> log = null,
            ILicenseStore store = null,
            ILicenseTransport transport = null,
            ILicenseScheduler scheduler = null)
        {
            // Validation runs before anything else reads the config, so a bad config throws and
            // nothing else is set up.
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _config.Validate();
            _host = host ?? throw new ArgumentNullException(nameof(host));
            _log = log ?? (_ => { });
            _msg = LicenseMessages.For(config.Locale);
            // Store choice: the given store, else whatever CrestronDataStoreLicenseStore.TryCreate
            // returns, else an in-memory store. All reads and writes go through the
            // SafeLicenseStore wrapper.
            _store = new SafeLicenseStore(store ?? CrestronDataStoreLicenseStore.TryCreate(_log) ?? new MemoryLicenseStore(), _log);
            _ownsTransport = transport == null;
            _transport = transport ?? new HttpLicenseTransport();
            _ownsScheduler = scheduler == null;
            _scheduler = scheduler ?? new ThreadingLicenseScheduler(_log);
            // Runs last because it needs _store, _host and _config in place. Nothing starts a
            // timer or a request until Start.
            LoadState();
        }

        private string TrialKey(string name)
        {
            // Example: "ZDL" + "abcdef01" + "_TrialHours"; PersistKey is hashed, so its length
            // never affects the key length.
            return "ZDL" + ShortHash(_config.PersistKey) + "_" + name;
        }

        private string InstanceKey(string name)
        {
            // PersistKey and InstanceId are joined by "|" before hashing, so two instances of one
            // driver persist separately.
            return "ZDL" + ShortHash(_config.PersistKey + "|" + _host.InstanceId) + "_" + name;
        }

        /// <summary>
        /// Legacy formats embed the raw PersistKey and InstanceId. They are only read as a fallback
        /// and never written, so the next SaveState moves the values to the new keys.
        /// </summary>
        private string OldTrialKey(string name) { return "ZDHLIC_" + _config.PersistKey + "_" + name; }
        private string OldInstanceKey(string name) { return "ZDHLIC_" + _config.PersistKey + "_" + _host.InstanceId + "_" + name; }

        /// <summary>
        /// Yields the current-format key of every persisted name: nine instance keys, then four
        /// trial keys.
        /// </summary>
        internal IEnumerable<string> StoreKeys()
        {
            foreach (var name in InstanceNames) yield return InstanceKey(name);
            foreach (var name in TrialNames) yield return TrialKey(name);
        }

        private static string ShortHash(string text)
        {
            // Takes the first four bytes of the SHA-1 of the UTF-8 text; for example
            // BitConverter's "AB-CD-EF-01" becomes "abcdef01". A null text hashes as the empty
            // string.
            using (var sha1 = SHA1.Create())
                return BitConverter.ToString(sha1.ComputeHash(Encoding.UTF8.GetBytes(text ?? String.Empty)), 0, 4)
                    .Replace("-", String.Empty).ToLowerInvariant();
        }

        private string GetInstance(string name)
        {
            return ReadWithFallback(InstanceKey(name), OldInstanceKey(name));
        }

        private string GetTrial(string name)
        {
            return ReadWithFallback(TrialKey(name), OldTrialKey(name));
        }

        private string ReadWithFallback(string key, string oldKey)
        {
            // Only a null counts as missing; a stored empty string is returned as it is and does
            // not fall back.
            var value = _store.Get(key);
            if (value != null) return value;
            // A legacy key longer than MaxStoreKeyLength yields null without asking the store.
            return oldKey.Length > MaxStoreKeyLength ? null : _store.Get(oldKey);
        }

        private void LoadState()
        {
            // Absent values give defaults: disabled, no MAC, no license data and zero blocked
            // hours.
            _enabled = GetInstance("Enabled") == "true";
            _activationMac = NullIfEmpty(GetInstance("ActivationMAC"));
            // Any value other than "false", absence included, means the trial is on, so a fresh
            // store starts with the trial enabled.
            _trialEnabled = GetTrial("TrialEnabled") != "false";
            // A missing or unparsable value falls back to the configured TrialHoursDefault rather
            // than zero.
            _trialHours = int.TryParse(GetTrial("TrialHours"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var hours)
                          ? hours
                          : _config.TrialHoursDefault;
            _validatedKey = NullIfEmpty(GetInstance("ValidatedKey"));
            _licenseType = NullIfEmpty(GetInstance("LicenseType"));
            _licensedDriverId = NullIfEmpty(GetInstance("LicensedDriverID"));
            _licenseTarget = NullIfEmpty(GetInstance("LicenseTarget"));
            _isGlobal = GetInstance("IsGlobal") == "true";
            _activeProductKey = NullIfEmpty(GetInstance("ActiveProductKey"));
            // Comma-separated list with empty entries dropped, so an empty stored string loads as
            // an empty set.
            _capabilities = new HashSet<string>(
                (GetInstance("Capabilities") ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries),
                StringComparer.Ordinal);
            _trialBlocked = GetTrial("TrialBlocked") == "true";
            _trialBlockedHours = int.TryParse(GetTrial("TrialBlkHours"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var blockedHours)
                                 ? blockedHours
                                 : 0;
            // A running trial gets every configured product's capabilities, taken from the current
            // config instead of the stored list.
            if (_enabled && _licenseType == "TRIAL") _capabilities = AllCapabilities();
        }

        /// <summary>
        /// Writes all thirteen values. Nulls are stored as empty strings, and NullIfEmpty turns
        /// them back into null on load.
        /// </summary>
        private void SaveState()
        {
            _store.Set(InstanceKey("Enabled"), _enabled ? "true" : "false");
            _store.Set(InstanceKey("ActivationMAC"), _activationMac ?? string.Empty);
            _store.Set(TrialKey("TrialEnabled"), _trialEnabled ? "true" : "false");
            _store.Set(TrialKey("TrialHours"), _trialHours.ToString(CultureInfo.InvariantCulture));
            _store.Set(TrialKey("TrialBlocked"), _trialBlocked ? "true" : "false");
            _store.Set(TrialKey("TrialBlkHours"), _trialBlockedHours.ToString(CultureInfo.InvariantCulture));
            _store.Set(InstanceKey("ValidatedKey"), _validatedKey ?? string.Empty);
            _store.Set(InstanceKey("LicenseType"), _licenseType ?? string.Empty);
            _store.Set(InstanceKey("LicensedDriverID"), _licensedDriverId ?? string.Empty);
            _store.Set(InstanceKey("LicenseTarget"), _licenseTarget ?? string.Empty);
            _store.Set(InstanceKey("IsGlobal"), _isGlobal ? "true" : "false");
            _store.Set(InstanceKey("ActiveProductKey"), _activeProductKey ?? string.Empty);
            // Sorted ordinally so the same set always saves as the same string.
            _store.Set(InstanceKey("Capabilities"), string.Join(",", _capabilities.OrderBy(c => c, StringComparer.Ordinal)));
        }

        /// <summary>
        /// Must run under _gate. Summary is rebuilt before _statusText because ComposeFull reads
        /// _summary. Listeners are notified and a report may be scheduled last.
        /// </summary>
        private void UpdateStatus(string detail)
        {
            _detail = detail ?? string.Empty;
            _summary = BuildSummary();
            _updatedAt = DateTime.Now;
            // Timestamp is day/month/two-digit year with 24-hour time, using the invariant
            // culture.
            _statusText = _updatedAt.ToString("dd/MM/yy HH:mm:ss", CultureInfo.InvariantCulture) + " : " + ComposeFull();
            _log("License: " + _statusText);
            Notify();
            ReportIfStateChanged();
        }

        private static string Compose(string summary, string detail)
        {
            return string.IsNullOrEmpty(detail) ? summary : summary + " - " + detail;
        }

        private string ComposeFull()
        {
            var text = Compose(_summary, _detail);
            // The notice is added only when the composed text does not already contain the new
            // version string.
            if (_updateNotice.Length > 0 && text.IndexOf(_updateNoticeVersion, StringComparison.Ordinal) < 0)
                text = text + " | " + _updateNotice;
            return text;
        }

        private string BuildSummary()
        {
            // Priority: checking, then off, then trial, then active, so a first check hides any
            // other state.
            if (_checking) return _msg.SumChecking;
            if (!_enabled) return _msg.SumOff;
            if (_licenseType == "TRIAL")
            {
                // Hours are shown as days rounded up: 30 h is ceil(1.25) = 2 days. At 24 h or less
                // days is at most 1, so exact hours are shown, for example "24" or "0".
                var days = (int)Math.Ceiling(_trialHours / 24.0);
                return _msg.SumTrial + (days <= 1
                    ? _trialHours.ToString(CultureInfo.InvariantCulture) + _msg.HoursRemaining
                    : days.ToString(CultureInfo.InvariantCulture) + _msg.DaysRemaining);
            }
            return _msg.SumActive;
        }

        private string ShortReason(LicenseAnswer answer)
        {
            // Answers that are not well-formed are reported by problem kind; any kind not listed
            // becomes the internal-error message.
            if (!answer.WellFormed)
            {
                switch (answer.Problem)
                {
                    case "network":
                        return _msg.NoConnection;
                    case "http":
                        return _msg.HttpError + answer.HttpStatus.ToString(CultureInfo.InvariantCulture);
                    case "empty":
                    case "invalid":
                        return _msg.BadAnswer;
                    case "incomplete":
                        return _msg.IncompleteAnswer;
                    default:
                        return _msg.InternalError;
                }
            }
            // Well-formed answers show the server's own status text, shortened.
            return ShortServerText(answer.LicenseStatus);
        }

        internal static string ShortServerText(string text)
        {
            // Example: "Error: Key expired, contact support." loses "Error:", is cut at the comma
            // and becomes "Key expired".
            text = (text ?? string.Empty).Trim();
            // "Error" comes before its prefix "Erro", so "Error x" does not leave "r x". Only the
            // first marker that matches is removed.
            foreach (var marker in new[] { "Error:", "Erro:", "Error", "Erro" })
            {
                if (text.StartsWith(marker, StringComparison.OrdinalIgnoreCase))
                {
                    text = text.Substring(marker.Length).TrimStart(' ', ':', '-');
                    break;
                }
            }
            var cut = text.IndexOfAny(new[] { ',', '!' });
            // A comma or '!' at index 0 is not cut, so such text is not emptied at this step.
            if (cut > 0) text = text.Substring(0, cut);
            return text.Trim().TrimEnd('.');
        }

        private void Notify()
        {
            // Copied to a local so that unsubscribing on another thread between the null check and
            // the call cannot cause a null call.
            var handler = StatusChanged;
            if (handler == null) return;
            try { handler(BuildStatus()); }
            catch (Exception ex) { _log("License StatusChanged handler failed: " + ex); }
        }

        /// <summary>
        /// Snapshot for listeners and the Status property. Capabilities are empty while disabled,
        /// and TrialHoursLeft is 0 unless the trial is enabled.
        /// </summary>
        private LicenseStatus BuildStatus()
        {
            return new LicenseStatus
            {
                IsValid = _enabled,
                IsTrial = _enabled && _licenseType == "TRIAL",
                Summary = _summary,
                Detail = _detail,
                Text = ComposeFull(),
                UpdatedAt = _updatedAt,
                TrialHoursLeft = _trialEnabled ? _trialHours : 0,
                LicenseType = _licenseType ?? string.Empty,
                LicensedDriverId = _licensedDriverId ?? string.Empty,
                ProductKey = _activeProductKey ?? string.Empty,
                LicenseTarget = _licenseTarget ?? string.Empty,
                IsGlobal = _isGlobal,
                Capabilities = _enabled ? _capabilities.ToArray() : new string[0],
                StatusText = _statusText,
            };
        }

        private HashSet<string> AllCapabilities()
        {
            var all = new HashSet<string>(StringComparer.Ordinal);
            // Union of every configured product's capabilities, used for trials and GLOBAL
            // licenses.
            foreach (var p in _config.Products.Values) all.UnionWith(p.Capabilities);
            return all;
        }

        /// <summary>
        /// Clears only the descriptive license fields; _enabled, the validated key and the trial
        /// fields are left for the caller to set.
        /// </summary>
        private void ResetLicenseState()
        {
            _licenseType = null;
            _licensedDriverId = null;
            _licenseTarget = null;
            _isGlobal = false;
            _activeProductKey = null;
            _capabilities = new HashSet<string>(StringComparer.Ordinal);
        }

        private bool MacMismatch()
        {
            var current = _host.Mac;
            // False when either MAC is unknown, so a missing host MAC never turns a license off.
            return !string.IsNullOrEmpty(current) && !string.IsNullOrEmpty(_activationMac) && current != _activationMac;
        }

        private bool HasActiveLicense()
        {
            // Enabled with the trial cleared, which happens only through LicenseOn, means a
            // license the server accepted.
            return _enabled && !_trialEnabled;
        }

        private bool IsKeyValidated(string licenseKey)
        {
            return HasActiveLicense() && !string.IsNullOrEmpty(_validatedKey) && _validatedKey == licenseKey;
        }

        private static string CleanKey(string key)
        {
            // Removes every space, not only leading and trailing ones; null becomes empty.
            return (key ?? string.Empty).Replace(" ", string.Empty).Trim();
        }

        private static string NullIfEmpty(string value)
        {
            return string.IsNullOrEmpty(value) ? null : value;
        }

        internal static string AcceptedDriverIds(LicenseConfig config)
        {
            // Configured product ids in ordinal order, joined by commas; both the check URL and
            // the report URL use it.
            return string.Join(",", config.Products.Keys.OrderBy(k => k, StringComparer.Ordinal));
        }

        internal static string VersionDigits(string version)
        {
            // Keeps digits only, so "1.2.10" gives "1210".
            return new string((version ?? string.Empty).Where(char.IsDigit).ToArray());
        }

        /// <summary>
        /// Uppercase hex MD5 of a fixed prefix, the host MAC and the driver id, plus the InstanceId
        /// for INSTANCE licenses. A missing or "*" driver id is replaced by the first configured
        /// product id in ordinal order.
        /// </summary>
        internal string BuildLicenseCode(LicenseAnswer answer)
        {
            var driverId = answer.LicensedDriverId;
            if (string.IsNullOrEmpty(driverId) || driverId == "*")
                driverId = _config.Products.Keys.OrderBy(k => k, StringComparer.Ordinal).First();
            var text = "BrivoTo-Crestron" + "|" + _host.Mac + "|" + driverId;
            if (answer.LicenseType == "INSTANCE") text += "|" + _host.InstanceId;
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
        }

        internal static string UrlEncode(string value)
        {
            // RFC 3986 percent-encoding (unreserved = ALPHA / DIGIT / - _ . ~).
            var sb = new StringBuilder();
            // Works on UTF-8 bytes, so "é" becomes "%C3%A9" and a space becomes "%20".
            foreach (var b in Encoding.UTF8.GetBytes(value ?? string.Empty))
            {
                // Bytes of 128 and above never fall in the ranges below, so each is always
                // percent-encoded.
                char c = (char)b;
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                    || c == '-' || c == '_' || c == '.' || c == '~')
                    sb.Append(c);
                else
                    sb.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        public string BuildServiceUrl(string script, IEnumerable<KeyValuePair<string, string>> parameters)
        {
            // The caller's parameters come first, then mac, device_id and the current key. Only
            // values are encoded, so keys must already be URL-safe.
            var p = new List<KeyValuePair<string, string>>(parameters ?? Enumerable.Empty<KeyValuePair<string, string>>())
            {
                new KeyValuePair<string, string>("mac", _host.Mac),
                new KeyValuePair<string, string>("device_id", _host.InstanceId),
                new KeyValuePair<string, string>("chave", _licenseKey ?? string.Empty),
            };
            return _config.BaseUrl + script + "?" + string.Join("&", p.Select(kv => kv.Key + "=" + UrlEncode(kv.Value)));
        }

        /// <summary>
        /// Parameter list for check and activation requests. driver_id is always empty, and the
        /// configured ids go in accepted_driver_ids instead.
        /// </summary>
        internal string BuildQueryUrl(string script, string licenseKey, string licenseCode)
        {
            var deviceId = _host.InstanceId;
            var p = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("chave", licenseKey),
                new KeyValuePair<string, string>("driver_id", string.Empty),
                new KeyValuePair<string, string>("version", VersionDigits(_config.DriverVersion)),
                new KeyValuePair<string, string>("mac", _host.Mac),
                new KeyValuePair<string, string>("director", _host.SystemVersion),
                new KeyValuePair<string, string>("sistema", _host.SystemType),
                new KeyValuePair<string, string>("projeto", _host.ProjectName),
                new KeyValuePair<string, string>("chaveoff", licenseCode ?? string.Empty),
                new KeyValuePair<string, string>("device_id", deviceId),
                new KeyValuePair<string, string>("license_target", "INSTANCE:" + deviceId),
                new KeyValuePair<string, string>("device_identity", deviceId),
                new KeyValuePair<string, string>("driver_class", _config.DriverClass),
                new KeyValuePair<string, string>("accepted_driver_ids", AcceptedDriverIds(_config)),
                new KeyValuePair<string, string>("lib", LibVersion),
            };
            return _config.BaseUrl + script + "?" + string.Join("&", p.Select(kv => kv.Key + "=" + UrlEncode(kv.Value)));
        }

        private void CheckTrial()
        {
            // A block only matters without a paid license; with one, the trial branch below runs
            // and sets the license type to TRIAL.
            if (_trialBlocked && !HasActiveLicense())
            {
                LicenseOff(_msg.TrialBlocked);
                return;
            }
            // Any hours left re-enable the trial in full, even if it had been turned off. The
            // timer is not started here, so callers pair this with EnsureTrialTimer.
            if (_trialHours > 0)
            {
                _isGlobal = false;
                _enabled = true;
                _licenseType = "TRIAL";
                _licenseTarget = "TRIAL";
                _licensedDriverId = "TRIAL";
                _activeProductKey = "TRIAL";
                _capabilities = AllCapabilities();
                SaveState();
                _checking = false;
                UpdateStatus(string.Empty);
            }
            else
            {
                // Zero hours left: LicenseOff also stops the trial timer.
                LicenseOff(_msg.TrialExpired);
            }
        }

        private void LicenseOff(string reason)
        {
            // Turns off everything, not just the current key: the trial is cleared with zero
            // hours, so only UnblockTrial's restored hours can run a trial again.
            _scheduler.Stop(TrialTimer);
            CancelRetry();
            _revokeStrikes = 0;
            _enabled = false;
            _trialEnabled = false;
            _trialHours = 0;
            _validatedKey = null;
            ResetLicenseState();
            SaveState();
            _checking = false;
            UpdateStatus(reason);
        }

        private void LicenseOn(string update)
        {
            // Re-arming the check-in timer after each success restarts the 24 h period from this
            // moment.
            _scheduler.Stop(TrialTimer);
            _scheduler.Start(CheckinTimer, CheckinInterval, true, OnCheckinTimer);
            CancelRetry();
            _revokeStrikes = 0;
            _enabled = true;
            _trialEnabled = false;
            _trialHours = 0;
            // Keeps the previously recorded MAC when the host reports none.
            _activationMac = NullIfEmpty(_host.Mac) ?? _activationMac;
            // The key checked is _licenseKey, not the key captured by the check; seq filtering
            // keeps the two equal for the newest check.
            _validatedKey = _licenseKey;
            SaveState();
            _checking = false;
            UpdateStatus(update);
        }

        private bool ApplyLicenseResult(LicenseAnswer answer)
        {
            // GLOBAL, by type or flag, grants every capability, and a missing target is stored as
            // "GLOBAL".
            if (answer.LicenseType == "GLOBAL" || answer.IsGlobal)
            {
                _licenseType = "GLOBAL";
                _licensedDriverId = "*";
                _licenseTarget = string.IsNullOrEmpty(answer.LicenseTarget) ? "GLOBAL" : answer.LicenseTarget;
                _isGlobal = true;
                _activeProductKey = "GLOBAL";
                _capabilities = AllCapabilities();
                SaveState();
                return true;
            }
            LicenseProduct product;
            // An answer for a driver id that is not configured changes nothing and returns false,
            // so the caller treats it as incomplete.
            if (!_config.Products.TryGetValue(answer.LicensedDriverId ?? string.Empty, out product)) return false;
            _licenseType = answer.LicenseType;
            _licensedDriverId = answer.LicensedDriverId;
            _licenseTarget = answer.LicenseTarget;
            _isGlobal = false;
            // Falls back to the driver id when the product has no ProductKey. State is saved, but
            // enabling is left to LicenseOn.
            _activeProductKey = string.IsNullOrEmpty(product.ProductKey) ? answer.LicensedDriverId : product.ProductKey;
            _capabilities = new HashSet<string>(product.Capabilities, StringComparer.Ordinal);
            SaveState();
            return true;
        }

        private void CheckLicense(string licenseKey)
        {
            // An empty key never goes online; the trial path runs synchronously instead.
            if (licenseKey.Length == 0)
            {
                ResetLicenseState();
                // With a block, CheckTrial turns the license off with the blocked message instead
                // of running the trial.
                if (_trialEnabled || _trialBlocked)
                {
                    EnsureTrialTimer();
                    CheckTrial();
                }
                else
                {
                    LicenseOff(_msg.InvalidLicense);
                }
                return;
            }
            var seq = ++_checkSeq;
            var token = _cts.Token;
            // Runs off the caller's thread; LastCheck lets tests await it.
            LastCheck = Task.Run(() => RunCheckAsync(licenseKey, seq, token));
        }

        private async Task RunCheckAsync(string licenseKey, int seq, CancellationToken token)
        {
            // The request runs without the lock, so public members stay responsive while the
            // network call waits.
            var answer = await RequestAsync(_config.CheckScript, licenseKey, string.Empty, token).ConfigureAwait(false);
            string code = null;
            lock (_gate)
            {
                // A check overtaken by a newer one, or finished after Dispose, is dropped without
                // changing state.
                if (_disposed || seq != _checkSeq) return;
                switch (answer.Verdict)
                {
                    case LicenseVerdict.Ok:
                        if (ApplyLicenseResult(answer)) LicenseOn(answer.Update);
                        else
                        {
                            // Resposta OK mas incompleta (sem driver_id/license_type para
                            // nenhum driver conhecido) - aceita-la deixaria IsValid=true
                            // para um driver sem capacidades.
                            answer.LicenseStatus = "Incomplete answer from license server.";
                            answer.Problem = "incomplete";
                            answer.WellFormed = false;
                            HandleUnknown(licenseKey, answer);
                        }
                        break;
                    case LicenseVerdict.Revoked:
                        HandleRevoked(licenseKey, answer);
                        break;
                    case LicenseVerdict.Unknown:
                        HandleUnknown(licenseKey, answer);
                        break;
                    default:
                        // Demais respostas pedem ativacao; a rede fica fora do lock.
                        code = BuildLicenseCode(answer);
                        break;
                }
            }
            if (code == null) return;

            // Second request, again outside the lock, so the seq and disposed checks are repeated
            // afterwards.
            var activation = await RequestAsync(_config.ActivateScript, licenseKey, code, token).ConfigureAwait(false);
            lock (_gate)
            {
                if (_disposed || seq != _checkSeq) return;
                // Activation counts only when it is Ok and names a known product or GLOBAL;
                // anything else but Revoked goes to HandleUnknown.
                if (activation.Verdict == LicenseVerdict.Ok && ApplyLicenseResult(activation))
                    LicenseOn(activation.Update);
                else if (activation.Verdict == LicenseVerdict.Revoked)
                    HandleRevoked(licenseKey, activation);
                else
                    HandleUnknown(licenseKey, activation);
            }
        }

        /// <summary>
        /// Never throws: a URL failure becomes an "internal" Unknown answer and any transport or
        /// parse failure a "network" one. A cancellation from Dispose is dropped later by the
        /// disposed check.
        /// </summary>
        private async Task<LicenseAnswer> RequestAsync(string script, string licenseKey, string licenseCode, CancellationToken token)
        {
            string url;
            try { url = BuildQueryUrl(script, licenseKey, licenseCode); }
            catch (Exception ex)
            {
                _log("License URL failed: " + ex);
                return LicenseAnswer.Unknown("Error checking online license. Internal error.", "internal", 0);
            }
            try
            {
                var response = await _transport.GetAsync(url, token).ConfigureAwait(false);
                // Null-conditional reads keep the logging from failing on a null response; Parse
                // then decides what that response means.
                _log(script + " HTTP " + response?.StatusCode + (response?.Error != null ? " " + response.Error : string.Empty) + " " + response?.Body);
                return LicenseAnswer.Parse(response);
            }
            catch (Exception ex)
            {
                return LicenseAnswer.Unknown("Error checking online license. " + ex.Message, "network", 0);
            }
        }

        /// <summary>
        /// With a paid license, a malformed answer or a failure for the already validated key keeps
        /// the license and schedules a retry, unless the MAC changed. A well-formed rejection of
        /// another key turns it off. Without a paid license, the trial or the reason is shown.
        /// </summary>
        private void HandleUnknown(string licenseKey, LicenseAnswer answer)
        {
            var shortReason = ShortReason(answer);
            _checking = false;
            if (HasActiveLicense())
            {
                if (IsKeyValidated(licenseKey) || !answer.WellFormed)
                {
                    if (MacMismatch()) LicenseOff(_msg.MACError);
                    else
                    {
                        var step = ScheduleRetry();
                        UpdateStatus(_msg.CheckFailed + shortReason + _msg.NextTry + step.ToString(CultureInfo.InvariantCulture) + _msg.Minutes);
                    }
                }
                else
                {
                    LicenseOff(shortReason.Length > 0 ? shortReason : _msg.InvalidLicense);
                }
                return;
            }
            if (_trialEnabled)
            {
                EnsureTrialTimer();
                CheckTrial();
                // CheckTrial may have turned the license off; the not-validated note is added only
                // while the trial still runs.
                if (_enabled && shortReason.Length > 0) UpdateStatus(_msg.NotValidated + shortReason);
            }
            else
            {
                UpdateStatus(shortReason.Length > 0 ? shortReason : _msg.InvalidLicense);
            }
            // Only malformed answers (network, HTTP, parse) are retried; a well-formed rejection
            // waits for the next check-in or key change.
            if (!answer.WellFormed) ScheduleRetry();
        }

        private void HandleRevoked(string licenseKey, LicenseAnswer answer)
        {
            var text = ShortServerText(answer.LicenseStatus);
            if (text.Length == 0) text = _msg.InvalidLicense;
            // For the validated key, a first revoke only schedules a recheck: with
            // RevokeConfirmations 2, strike 1 waits RevokeRecheck and strike 2 turns the license
            // off. Any other key is turned off at once.
            if (IsKeyValidated(licenseKey))
            {
                _revokeStrikes++;
                if (_revokeStrikes < RevokeConfirmations)
                {
                    // An explicit minute count does not advance the back-off ladder.
                    var step = ScheduleRetry((int)RevokeRecheck.TotalMinutes);
                    UpdateStatus(_msg.ServerSaid + text + _msg.Confirming + step.ToString(CultureInfo.InvariantCulture) + _msg.Minutes);
                    return;
                }
            }
            LicenseOff(text);
        }

        private bool ReportEnabled { get { return !string.IsNullOrEmpty(_config.ReportScript); } }

        internal string ReportState()
        {
            // A paid license with an empty or TRIAL type reports "LICENSED"; otherwise it reports
            // its own type, for example "GLOBAL".
            if (HasActiveLicense())
                return string.IsNullOrEmpty(_licenseType) || _licenseType == "TRIAL"
                    ? "LICENSED" : _licenseType;
            if (_trialBlocked) return "TRIAL_BLOCKED";
            if (_enabled && _licenseType == "TRIAL") return "TRIAL";
            // "TRIAL_EXPIRED" only when there is no key and the trial is gone; every other
            // disabled case reports "OFF".
            return _licenseKey.Length == 0 && !_trialEnabled ? "TRIAL_EXPIRED" : "OFF";
        }

        private void ReportIfStateChanged()
        {
            // Skipped before Start, after Dispose, during a first check, without a report script,
            // and until a first report has recorded a state.
            if (!_started || _disposed || _checking || !ReportEnabled || _reportedState == null) return;
            if (ReportState() == _reportedState) return;
            _reportReason = "estado";
            _scheduler.Start(ReportTimer, ReportChangeDelay, false, OnReportTimer);
        }

        private void OnReportTimer()
        {
            // Timer callbacks take the lock themselves and check disposal, because the scheduler
            // calls them on its own threads.
            lock (_gate) { if (!_disposed) Report(_reportReason); }
        }

        private void OnReportDailyTimer()
        {
            lock (_gate) { if (!_disposed) Report("diario"); }
        }

        internal void Report(string reason)
        {
            if (_reporting || !ReportEnabled) return;
            // With a key set, startup and daily reports only record the current state and send
            // nothing; state-change reports ("estado") are still sent.
            if ((reason == "inicio" || reason == "diario") && _licenseKey.Length > 0)
            {
                _reportedState = ReportState();
                return;
            }
            string url;
            try
            {
                // The state is recorded before the URL is built, so a URL failure still keeps
                // ReportIfStateChanged from firing again for the same state.
                _reportedState = ReportState();
                url = BuildReportUrl(reason);
            }
            catch (Exception ex)
            {
                _log("Execution report URL failed: " + ex.Message);
                return;
            }
            _reporting = true;
            var token = _cts.Token;
            LastReport = Task.Run(() => RunReportAsync(url, token));
        }

        /// <summary>
        /// The request runs outside the lock. The trial order and notice are applied under it
        /// afterwards, and _reporting is cleared even after Dispose so the flag never stays set.
        /// </summary>
        private async Task RunReportAsync(string url, CancellationToken token)
        {
            string trial = null;
            Tuple<string, string> update = null;
            try
            {
                var response = await _transport.GetAsync(url, token).ConfigureAwait(false);
                trial = ParseReportAnswer(response);
                // A bad notice is handled on its own so the trial order from the same response
                // still applies.
                try { update = ParseUpdateNotice(response, _config.DriverVersion); }
                catch (Exception ex) { _log("Update notice ignored: " + ex.Message); }
                _log("Execution report HTTP " + response?.StatusCode + (trial != null ? " trial=" + trial : string.Empty));
            }
            catch (Exception ex)
            {
                _log("Execution report failed: " + ex.Message);
            }
            lock (_gate)
            {
                _reporting = false;
                if (_disposed) return;
                // Only "blocked" or "allowed" act; null from a failure or any other value leaves
                // the trial as it is.
                if (trial == "blocked") BlockTrial();
                else if (trial == "allowed") UnblockTrial();
                if (update != null) SetUpdateNotice(update);
            }
        }

        /// <summary>
        /// Aviso de versao nova do driver, lido da resposta do relatorio
        /// ("versao_nova"/"pagina"). "pagina" so e aceita em https:// (URL sem
        /// espacos/HTML), caso contrario usa o padrao.
        /// Itens 1=versao nova ("" = aviso some), 2=pagina. Null = nada a fazer.
        /// </summary>
        internal static Tuple<string, string> ParseUpdateNotice(LicenseHttpResponse response, string driverVersion)
        {
            // Null (leave the notice alone) unless the response is HTTP 200 with no error, a
            // non-blank body and "ok" equal to 1.
            if (response == null || response.Error != null || response.StatusCode != 200 || string.IsNullOrWhiteSpace(response.Body)) return null;
            var data = LicenseJson.ParseObject(response.Body);
            if (!(data != null && LicenseJson.ReadInt(data, "ok") == 1)) return null;
            var news = LicenseJson.ReadString(data, "versao_nova") ?? string.Empty;
            var newDigits = VersionDigits(news);
            var ourDigits = VersionDigits(driverVersion);
            // Returns the empty pair that clears the notice when the new version has no digits or
            // more than 12, or has as many digits as ours and is not greater. Example: ours
            // "1.2.3" gives "123"; "1.2.4" gives "124", a notice, while "1.2.3" clears it. Digit
            // strings of different lengths always count as newer.
            if (newDigits.Length == 0 || newDigits.Length > 12
                || (ourDigits.Length > 0 && newDigits.Length == ourDigits.Length && string.CompareOrdinal(newDigits, ourDigits) <= 0))
                return Tuple.Create(string.Empty, string.Empty);
            var link = LicenseJson.ReadString(data, "pagina") ?? string.Empty;
            // The page must be https with only letters, digits and ./_- and at most 200
            // characters; otherwise the default page is used.
            if (link.Length > 200 || !Regex.IsMatch(link, @"^https://[A-Za-z0-9./_-]+$")) link = DefaultDriversPage;
            // The version shown keeps only letters, digits, '.' and '-'.
            news = new string((news ?? string.Empty).Where(c => char.IsLetterOrDigit(c) || c == '.' || c == '-').ToArray());
            return Tuple.Create(news, link);
        }

        private void SetUpdateNotice(Tuple<string, string> notice)
        {
            var text = notice.Item1.Length == 0 ? string.Empty : _msg.NewVersion + notice.Item1 + " - " + notice.Item2;
            // An unchanged notice neither logs nor republishes. A change refreshes the status with
            // the same detail, which also notifies listeners.
            if (text == _updateNotice) return;
            _updateNotice = text;
            _updateNoticeVersion = notice.Item1;
            if (text.Length > 0) _log("License: " + text);
            UpdateStatus(_detail);
        }

        /// <summary>Trial do relatorio: "blocked"/"allowed" ou null.</summary>
        internal static string ParseReportAnswer(LicenseHttpResponse response)
        {
            // Same gate as ParseUpdateNotice; any trial value other than the two known ones
            // becomes null.
            if (response == null || response.Error != null || response.StatusCode != 200 || string.IsNullOrWhiteSpace(response.Body)) return null;
            var data = LicenseJson.ParseObject(response.Body);
            if (!(data != null && LicenseJson.ReadInt(data, "ok") == 1)) return null;
            var trial = LicenseJson.ReadString(data, "trial");
            return trial == "blocked" || trial == "allowed" ? trial : null;
        }

        internal string BuildReportUrl(string reason)
        {
            // trial_horas is sent only for TRIAL (hours left) and TRIAL_BLOCKED (hours kept); it
            // is empty in every other state.
            var state = ReportState();
            var p = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("plataforma", "crestron"),
                new KeyValuePair<string, string>("mac", _host.Mac),
                new KeyValuePair<string, string>("device_id", _host.InstanceId),
                new KeyValuePair<string, string>("driver_class", _config.DriverClass),
                new KeyValuePair<string, string>("driver_ids", AcceptedDriverIds(_config)),
                new KeyValuePair<string, string>("nome", _config.DriverName ?? string.Empty),
                new KeyValuePair<string, string>("version", VersionDigits(_config.DriverVersion)),
                new KeyValuePair<string, string>("lib", LibVersion),
                new KeyValuePair<string, string>("modelo", _host.SystemType),
                new KeyValuePair<string, string>("so", _host.SystemVersion),
                new KeyValuePair<string, string>("ip", LocalIp()),
                new KeyValuePair<string, string>("projeto", _host.ProjectName),
                new KeyValuePair<string, string>("estado", state),
                new KeyValuePair<string, string>("trial_horas", state == "TRIAL" ? _trialHours.ToString(CultureInfo.InvariantCulture)
                    : state == "TRIAL_BLOCKED" ? _trialBlockedHours.ToString(CultureInfo.InvariantCulture) : string.Empty),
                new KeyValuePair<string, string>("chave", _licenseKey),
                new KeyValuePair<string, string>("motivo", reason ?? string.Empty),
            };
            return _config.BaseUrl + _config.ReportScript + "?" + string.Join("&", p.Select(kv => kv.Key + "=" + UrlEncode(kv.Value)));
        }

        /// <summary>
        /// First IPv4 address of the first interface that is up and not loopback; empty when there
        /// is none or when enumeration throws.
        /// </summary>
        private string LocalIp()
        {
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (var ip in nic.GetIPProperties().UnicastAddresses)
                        if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) return ip.Address.ToString();
                }
            }
            catch (Exception ex) { _log("Local IP read failed: " + ex.Message); }
            return string.Empty;
        }

        private void BlockTrial()
        {
            // Acts only on a trial that is running with hours left and not already blocked; a paid
            // license is never affected.
            if (HasActiveLicense() || _trialBlocked) return;
            if (!_trialEnabled || _trialHours <= 0) return;

            _log("Trial blocked by the license server (" + _trialHours.ToString(CultureInfo.InvariantCulture) + " h kept)");
            // Hours are saved before LicenseOff zeroes _trialHours.
            _trialBlockedHours = _trialHours;
            _trialBlocked = true;
            LicenseOff(_msg.TrialBlocked); // reseta trialEnabled/trialHours e desabilita.
        }

        private void UnblockTrial()
        {
            if (!_trialBlocked) return;

            var bh = _trialBlockedHours;
            _trialBlocked = false;
            _trialBlockedHours = 0;
            // With a paid license only the block is lifted and saved; the trial is not resumed.
            if (HasActiveLicense())
            {
                // Com licenca ativa o trial nao volta a correr.
                SaveState();
                return;
            }

            _log("Trial unblocked by the license server (" + bh.ToString(CultureInfo.InvariantCulture) + " h)");
            _trialEnabled = true;
            // Restores exactly the hours kept at block time. CheckTrial then re-enables the trial,
            // or turns it off if that was 0.
            _trialHours = bh;
            SaveState();
            EnsureTrialTimer();
            CheckTrial();
        }

        private void OnTrialTimer()
        {
            lock (_gate)
            {
                if (_disposed) return;
                // Stops itself once the trial has been cleared, for example after a LicenseOn.
                if (!_trialEnabled) { _scheduler.Stop(TrialTimer); return; }
                // Example: 1 hour left becomes 0, and CheckTrial then turns the license off as
                // expired, which also stops this timer.
                if (_trialHours > 0) { _trialHours--; SaveState(); }
                CheckTrial();
            }
        }

        private void OnCheckinTimer()
        {
            lock (_gate)
            {
                // With no key the check-in does nothing; the trial is driven by its own timer.
                if (_disposed || _licenseKey.Length == 0) return;
                _log("Checking license (24 h check-in)");
                CheckLicense(_licenseKey);
            }
        }

        private void OnRetryTimer()
        {
            lock (_gate)
            {
                if (_disposed || _licenseKey.Length == 0) return;
                _log("Checking license (retry)");
                CheckLicense(_licenseKey);
            }
        }

        private void EnsureTrialTimer()
        {
            // Starts the timer only if the scheduler reports it is not running, so repeated calls
            // do not start a second one.
            if (!_scheduler.IsRunning(TrialTimer)) _scheduler.Start(TrialTimer, TrialTick, true, OnTrialTimer);
        }

        private int ScheduleRetry(int? minutes = null)
        {
            if (minutes == null)
            {
                // Ladder steps go 1, 2, 3, 3, …, mapping to 5, 60, 360, 360 minutes.
                _retryStep = Math.Min(_retryStep + 1, RetryMinutes.Length);
                minutes = RetryMinutes[_retryStep - 1];
            }
            // The same timer name is reused, so a pending retry is rescheduled rather than a
            // second one added.
            _scheduler.Start(RetryTimer, TimeSpan.FromMinutes(minutes.Value), false, OnRetryTimer);
            return minutes.Value;
        }

        private void CancelRetry()
        {
            _scheduler.Stop(RetryTimer);
            _retryStep = 0;
        }

        /// <summary>
        /// Only the first call acts; later calls, and calls after Dispose, return without effect.
        /// Use SetLicenseKey to change the key.
        /// </summary>
        public void Start(string licenseKey)
        {
            lock (_gate)
            {
                if (_disposed || _started) return;
                _started = true;
                _licenseKey = CleanKey(licenseKey);
                _scheduler.Start(CheckinTimer, CheckinInterval, true, OnCheckinTimer);
                if (ReportEnabled)
                {
                    _reportReason = "inicio";
                    _scheduler.Start(ReportTimer, ReportFirstDelay, false, OnReportTimer);
                    _scheduler.Start(ReportDailyTimer, ReportInterval, true, OnReportDailyTimer);
                }
                if (_licenseKey.Length > 0)
                {
                    // A persisted license keeps showing as active during its recheck; only a
                    // disabled instance shows the checking summary.
                    _checking = !_enabled;
                    UpdateStatus(_msg.Checking);
                    // A persisted trial keeps counting while the key is checked online.
                    if (_trialEnabled) EnsureTrialTimer();
                    CheckLicense(_licenseKey);
                }
                else
                {
                    // No key: the trial timer runs and CheckTrial enables or refuses the trial at
                    // once.
                    EnsureTrialTimer();
                    CheckTrial();
                }
            }
        }

        public void SetLicenseKey(string licenseKey)
        {
            lock (_gate)
            {
                if (_disposed) return;
                var key = CleanKey(licenseKey);
                // Before Start this only delegates to Start; the lock is re-entrant for the same
                // thread.
                if (!_started) { Start(key); return; }
                // Re-setting the already validated key does nothing; any other key, or a repeat of
                // one not yet validated, restarts the check.
                if (key == _licenseKey && IsKeyValidated(key)) return;
                _licenseKey = key;
                _revokeStrikes = 0;
                // A new key drops pending retries and revoke strikes from the previous key.
                CancelRetry();
                CheckLicense(key);
            }
        }

        public void SetLocale(string locale)
        {
            lock (_gate)
            {
                // Takes effect before Start too; the status text is rebuilt only once started.
                _msg = LicenseMessages.For(locale);
                if (_started && !_disposed) UpdateStatus(_detail);
            }
        }

        public bool IsTrialBlocked { get { lock (_gate) { return _trialBlocked; } } }

        public bool IsValid { get { lock (_gate) { return _enabled; } } }

        public bool HasCapability(string name)
        {
            // Capabilities count only while enabled, so a disabled license answers false for every
            // name.
            lock (_gate) { return _enabled && _capabilities.Contains(name); }
        }

        public string StatusText { get { lock (_gate) { return _statusText; } } }
        public string Summary { get { lock (_gate) { return _summary; } } }
        public string Text { get { lock (_gate) { return ComposeFull(); } } }

        public LicenseStatus Status { get { lock (_gate) { return BuildStatus(); } } }

        /// <summary>
        /// Ignored before Start and after Dispose. With no key it re-evaluates the trial
        /// synchronously; otherwise it starts a new online check that supersedes any check in
        /// flight.
        /// </summary>
        public void CheckNow()
        {
            lock (_gate)
            {
                if (_disposed || !_started) return;
                if (_licenseKey.Length == 0) CheckTrial();
                else CheckLicense(_licenseKey);
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed) return;
                // Set under the lock so that callbacks and background checks waiting on _gate see
                // it and drop their work.
                _disposed = true;
            }
            // Cancels in-flight requests outside the lock; their results are then dropped by the
            // disposed checks.
            _cts.Cancel();
            if (_ownsScheduler) _scheduler.Dispose();
            else
            {
                _scheduler.Stop(TrialTimer);
                _scheduler.Stop(CheckinTimer);
                _scheduler.Stop(RetryTimer);
                _scheduler.Stop(ReportTimer);
                _scheduler.Stop(ReportDailyTimer);
            }
            // Disposes the transport only when the constructor created it and it implements
            // IDisposable.
            if (_ownsTransport && _transport is IDisposable disposableTransport) disposableTransport.Dispose();
        }
    }
}
