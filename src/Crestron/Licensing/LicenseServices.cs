using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace EvvoNia.Crestron.Licensing
{
    /// <summary>Result of one GET to the license server.</summary>
    public sealed class LicenseHttpResponse
    {
        /// <summary>HTTP status; 0 when no answer came.</summary>
        public int StatusCode { get; set; }

        public string Body { get; set; }

        /// <summary>Why the request failed (no connection, timeout); null when an answer came.</summary>
        public string Error { get; set; }
    }

    /// <summary>How the license reaches its server.</summary>
    public interface ILicenseTransport
    {
        Task<LicenseHttpResponse> GetAsync(string url, CancellationToken token);
    }

    /// <summary>License requests over HttpClient; failures come back in LicenseHttpResponse.Error.</summary>
    public sealed class HttpLicenseTransport : ILicenseTransport, IDisposable
    {
        private readonly HttpClient _client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public async Task<LicenseHttpResponse> GetAsync(string url, CancellationToken token)
        {
            try
            {
                using (var response = await _client.GetAsync(url, token).ConfigureAwait(false))
                {
                    var body = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
                    return new LicenseHttpResponse { StatusCode = (int)response.StatusCode, Body = body };
                }
            }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                return new LicenseHttpResponse { Error = ex.Message };
            }
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }

    /// <summary>Named timers of the license; starting a name again replaces its timer.</summary>
    public interface ILicenseScheduler : IDisposable
    {
        void Start(string name, TimeSpan interval, bool repeat, Action callback);

        void Stop(string name);

        bool IsRunning(string name);
    }

    /// <summary>ILicenseScheduler on System.Threading.Timer; callback failures are logged.</summary>
    public sealed class ThreadingLicenseScheduler : ILicenseScheduler
    {
        private readonly Dictionary<string, Timer> _timers = new Dictionary<string, Timer>(StringComparer.Ordinal);
        private readonly Action<string> _log;
        private bool _disposed;

        public ThreadingLicenseScheduler(Action<string> log)
        {
            _log = log ?? (_ => { });
        }

        public void Start(string name, TimeSpan interval, bool repeat, Action callback)
        {
            lock (_timers)
            {
                if (_disposed) return;
                Stop(name);
                Timer timer = null;
                // Created stopped, so the callback never sees the variable unset.
                timer = new Timer(_ => Fire(name, timer, repeat, callback), null, Timeout.Infinite, Timeout.Infinite);
                _timers[name] = timer;
                timer.Change(interval, repeat ? interval : Timeout.InfiniteTimeSpan);
            }
        }

        private void Fire(string name, Timer timer, bool repeat, Action callback)
        {
            lock (_timers)
            {
                // A stopped or replaced timer does not run; a one-shot timer ends here. The
                // callback runs outside the lock, since it takes the license's own lock.
                if (!_timers.TryGetValue(name, out var current) || current != timer) return;
                if (!repeat) { _timers.Remove(name); timer.Dispose(); }
            }
            try { callback(); }
            catch (Exception ex) { _log("License timer " + name + " failed: " + ex); }
        }

        public void Stop(string name)
        {
            lock (_timers)
            {
                if (!_timers.TryGetValue(name, out var timer)) return;
                _timers.Remove(name);
                timer.Dispose();
            }
        }

        public bool IsRunning(string name)
        {
            lock (_timers) { return _timers.ContainsKey(name); }
        }

        public void Dispose()
        {
            lock (_timers)
            {
                _disposed = true;
                foreach (var timer in _timers.Values) timer.Dispose();
                _timers.Clear();
            }
        }
    }
}
