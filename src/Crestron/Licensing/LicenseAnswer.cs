using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace EvvoNia.Crestron.Licensing
{
    /// <summary>What the server's answer means for the license.</summary>
    public enum LicenseVerdict
    {
        /// <summary>Licensed.</summary>
        Ok,

        /// <summary>The key was withdrawn.</summary>
        Revoked,

        /// <summary>A refusal or an unusable answer (see LicenseAnswer.Problem).</summary>
        Unknown,

        /// <summary>The key is good but not yet activated on this processor.</summary>
        NeedsActivation,
    }

    /// <summary>
    /// The license server's answer to the check and activate scripts: HTTP 200 with one JSON
    /// object, for example
    /// <c>{"status":"ok","text":"","driver_id":"shelly","type":"INSTANCE","target":"INSTANCE:x","global":false,"update":""}</c>.
    /// <list type="bullet">
    /// <item><c>status</c> (required): "ok" licensed; "revoked" the key was withdrawn; "activate"
    /// the key needs activation here, so the activate script is called with the license code;
    /// any other value (the stand-in sends "refused") is a refusal, verdict Unknown.</item>
    /// <item><c>text</c>: the server's message ("Erro: ..." refusals are shortened for display).</item>
    /// <item><c>driver_id</c>, <c>type</c> (INSTANCE, GLOBAL, ...), <c>target</c>: what the license
    /// covers; an "ok" needs a configured driver id unless type is GLOBAL or <c>global</c> is true.</item>
    /// <item><c>update</c>: detail text shown when the license turns on.</item>
    /// </list>
    /// An answer that is not like this is Unknown and not well formed, with Problem "network"
    /// (no answer), "http" (status not 200), "empty", "invalid" (not a JSON object) or
    /// "incomplete" (no status); "internal" is set by the caller for its own failures.
    /// </summary>
    public sealed class LicenseAnswer
    {
        public LicenseVerdict Verdict { get; private set; }

        /// <summary>Whether the server gave a readable answer.</summary>
        public bool WellFormed { get; set; }

        /// <summary>Why the answer is not well formed; empty when it is.</summary>
        public string Problem { get; set; } = string.Empty;

        public int HttpStatus { get; private set; }

        /// <summary>The server's text (or a description of the problem).</summary>
        public string LicenseStatus { get; set; } = string.Empty;

        public string LicensedDriverId { get; private set; }

        public string LicenseType { get; private set; }

        public string LicenseTarget { get; private set; }

        public bool IsGlobal { get; private set; }

        public string Update { get; private set; } = string.Empty;

        /// <summary>Reads a server response into an answer (never throws for bad bodies).</summary>
        public static LicenseAnswer Parse(LicenseHttpResponse response)
        {
            if (response == null || response.Error != null)
                return Unknown("Error checking online license. " + (response == null ? "No answer." : response.Error), "network", 0);
            if (response.StatusCode != 200)
                return Unknown("License server answered HTTP " + response.StatusCode.ToString(CultureInfo.InvariantCulture) + ".", "http", response.StatusCode);
            if (string.IsNullOrWhiteSpace(response.Body)) return Unknown("Empty answer from license server.", "empty", 200);
            var data = LicenseJson.ParseObject(response.Body);
            if (data == null) return Unknown("Invalid answer from license server.", "invalid", 200);
            var status = LicenseJson.ReadString(data, "status");
            if (string.IsNullOrEmpty(status)) return Unknown("Incomplete answer from license server.", "incomplete", 200);
            return new LicenseAnswer
            {
                Verdict = status == "ok" ? LicenseVerdict.Ok
                    : status == "revoked" ? LicenseVerdict.Revoked
                    : status == "activate" ? LicenseVerdict.NeedsActivation
                    : LicenseVerdict.Unknown,
                WellFormed = true,
                HttpStatus = 200,
                LicenseStatus = LicenseJson.ReadString(data, "text") ?? string.Empty,
                LicensedDriverId = LicenseJson.ReadString(data, "driver_id"),
                LicenseType = LicenseJson.ReadString(data, "type"),
                LicenseTarget = LicenseJson.ReadString(data, "target"),
                IsGlobal = data.TryGetValue("global", out var global) && true.Equals(global),
                Update = LicenseJson.ReadString(data, "update") ?? string.Empty,
            };
        }

        /// <summary>An Unknown, not well-formed answer.</summary>
        public static LicenseAnswer Unknown(string text, string problem, int httpStatus)
        {
            return new LicenseAnswer
            {
                Verdict = LicenseVerdict.Unknown,
                LicenseStatus = text ?? string.Empty,
                Problem = problem ?? string.Empty,
                HttpStatus = httpStatus,
            };
        }
    }

    /// <summary>Reading of the server's JSON objects.</summary>
    public static class LicenseJson
    {
        /// <summary>
        /// The object's members (strings, numbers as double, bools, null; nested values as
        /// JsonElement), or null when the text is not a JSON object.
        /// </summary>
        public static Dictionary<string, object> ParseObject(string text)
        {
            try
            {
                using (var doc = JsonDocument.Parse(text ?? string.Empty))
                {
                    if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
                    var result = new Dictionary<string, object>(StringComparer.Ordinal);
                    foreach (var p in doc.RootElement.EnumerateObject())
                    {
                        var v = p.Value;
                        switch (v.ValueKind)
                        {
                            case JsonValueKind.String: result[p.Name] = v.GetString(); break;
                            case JsonValueKind.Number: result[p.Name] = v.GetDouble(); break;
                            case JsonValueKind.True: result[p.Name] = true; break;
                            case JsonValueKind.False: result[p.Name] = false; break;
                            case JsonValueKind.Null: result[p.Name] = null; break;
                            default: result[p.Name] = v.Clone(); break;
                        }
                    }
                    return result;
                }
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>A whole number, given as a JSON number or as text; null otherwise.</summary>
        public static int? ReadInt(Dictionary<string, object> data, string key)
        {
            if (data == null || !data.TryGetValue(key, out var value)) return null;
            if (value is double d && d == Math.Floor(d) && d >= int.MinValue && d <= int.MaxValue) return (int)d;
            return value is string s && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : (int?)null;
        }

        /// <summary>The value when it is a JSON string; null otherwise.</summary>
        public static string ReadString(Dictionary<string, object> data, string key)
        {
            return data != null && data.TryGetValue(key, out var value) ? value as string : null;
        }
    }
}
