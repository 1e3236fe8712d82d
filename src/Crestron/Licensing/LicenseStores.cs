using System;
using System.Collections.Generic;
using Crestron.SimplSharp.CrestronDataStore;

namespace EvvoNia.Crestron.Licensing
{
    /// <summary>Small key/value persistence of the license (keys up to 32 characters).</summary>
    public interface ILicenseStore
    {
        /// <summary>The stored value, or null when the key is absent.</summary>
        string Get(string key);

        void Set(string key, string value);
    }

    /// <summary>Store that lives as long as the process.</summary>
    public sealed class MemoryLicenseStore : ILicenseStore
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.Ordinal);

        public string Get(string key)
        {
            lock (_values) { return _values.TryGetValue(key, out var value) ? value : null; }
        }

        public void Set(string key, string value)
        {
            lock (_values) { _values[key] = value; }
        }
    }

    /// <summary>Wraps a store so that its failures are logged and never reach the license.</summary>
    public sealed class SafeLicenseStore : ILicenseStore
    {
        private readonly ILicenseStore _inner;
        private readonly Action<string> _log;

        public SafeLicenseStore(ILicenseStore inner, Action<string> log)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
            _log = log ?? (_ => { });
        }

        /// <summary>The inner store's value; null when the inner store fails.</summary>
        public string Get(string key)
        {
            try { return _inner.Get(key); }
            catch (Exception ex)
            {
                _log("License store read of '" + key + "' failed: " + ex.Message);
                return null;
            }
        }

        public void Set(string key, string value)
        {
            try { _inner.Set(key, value); }
            catch (Exception ex) { _log("License store write of '" + key + "' failed: " + ex.Message); }
        }
    }

    /// <summary>The processor's local data store (CrestronDataStoreStatic string values).</summary>
    public sealed class CrestronDataStoreLicenseStore : ILicenseStore
    {
        private CrestronDataStoreLicenseStore() { }

        /// <summary>Opens the processor's data store; null (and a log line) when it cannot.</summary>
        public static ILicenseStore TryCreate(Action<string> log)
        {
            try
            {
                var result = CrestronDataStoreStatic.InitCrestronDataStore();
                if (result == CDS_ERROR.CDS_SUCCESS) return new CrestronDataStoreLicenseStore();
                log?.Invoke("Crestron data store unavailable: " + result);
            }
            catch (Exception ex) { log?.Invoke("Crestron data store unavailable: " + ex.Message); }
            return null;
        }

        /// <summary>The value; null when absent. Other failures throw.</summary>
        public string Get(string key)
        {
            var result = CrestronDataStoreStatic.GetLocalStringValue(key, out var value);
            if (result == CDS_ERROR.CDS_SUCCESS) return value;
            if (result == CDS_ERROR.CDS_RECORD_NOT_FOUND) return null;
            throw new InvalidOperationException("Data store read failed: " + result);
        }

        public void Set(string key, string value)
        {
            var result = CrestronDataStoreStatic.SetLocalStringValue(key, value);
            if (result != CDS_ERROR.CDS_SUCCESS) throw new InvalidOperationException("Data store write failed: " + result);
        }
    }
}
