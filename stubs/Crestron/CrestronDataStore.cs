// Stand-in for the Crestron processor's data store (Crestron.SimplSharp.CrestronDataStore):
// local string values by tag, kept in a JSON file whose path the host sets in StorePath.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Crestron.SimplSharp.CrestronDataStore
{
    /// <summary>Result of a data store call.</summary>
    public enum CDS_ERROR
    {
        CDS_SUCCESS,
        CDS_INIT_FAILED,
        CDS_NOT_INITIALIZED,
        CDS_INVALID_TAG,
        CDS_RECORD_NOT_FOUND,
        CDS_WRITE_FAILED,
    }

    /// <summary>The program's local values; every set is written to the file at once.</summary>
    public static class CrestronDataStoreStatic
    {
        private const int MaxTagLength = 32;
        private static readonly object Gate = new object();
        private static Dictionary<string, string> _values;
        private static string _path;

        /// <summary>File that holds the values; set by the host before the driver starts.</summary>
        public static string StorePath { get; set; }

        /// <summary>Opens the store at StorePath; fails when it is unset or unreadable.</summary>
        public static CDS_ERROR InitCrestronDataStore()
        {
            lock (Gate)
            {
                var path = StorePath;
                if (string.IsNullOrEmpty(path)) return CDS_ERROR.CDS_INIT_FAILED;
                try
                {
                    _values = File.Exists(path)
                        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>()
                        : new Dictionary<string, string>();
                    _path = path;
                    return CDS_ERROR.CDS_SUCCESS;
                }
                catch (Exception)
                {
                    _values = null;
                    return CDS_ERROR.CDS_INIT_FAILED;
                }
            }
        }

        public static CDS_ERROR GetLocalStringValue(string tag, out string value)
        {
            value = null;
            lock (Gate)
            {
                if (_values == null) return CDS_ERROR.CDS_NOT_INITIALIZED;
                if (string.IsNullOrEmpty(tag) || tag.Length > MaxTagLength) return CDS_ERROR.CDS_INVALID_TAG;
                return _values.TryGetValue(tag, out value) ? CDS_ERROR.CDS_SUCCESS : CDS_ERROR.CDS_RECORD_NOT_FOUND;
            }
        }

        public static CDS_ERROR SetLocalStringValue(string tag, string value)
        {
            lock (Gate)
            {
                if (_values == null) return CDS_ERROR.CDS_NOT_INITIALIZED;
                if (string.IsNullOrEmpty(tag) || tag.Length > MaxTagLength) return CDS_ERROR.CDS_INVALID_TAG;
                _values[tag] = value ?? string.Empty;
                try { File.WriteAllText(_path, JsonSerializer.Serialize(_values)); }
                catch (Exception) { return CDS_ERROR.CDS_WRITE_FAILED; }
                return CDS_ERROR.CDS_SUCCESS;
            }
        }
    }
}
