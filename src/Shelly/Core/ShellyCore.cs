/*
 * Models Shelly devices of generation 2 and later, and their functions, in memory. It fills that
 * model from the device's info, config and status JSON, saves known devices as a JSON list, and
 * builds the RPC query paths that are sent over a plain HTTP GET. ApplyDeviceInfo sets the
 * identity. ApplyConfig rebuilds the component list. ApplyStatus then merges live values into
 * components that already exist, so a new device needs its config applied before status has any
 * effect. Only identity and labels are saved, never live state. The HTTP transport reports a
 * failure as status 0 instead of throwing, unless the caller cancelled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace EvvoNia.Shelly.Core
{
    /// <summary>
    /// State of one function of a Shelly device (switch, light channel, RGB/RGBW channel,
    /// cover, input, sensor). Component identity is the pair kind + Shelly id.
    /// A value of null means "not known yet".
    /// </summary>
    public sealed class ShellyComponent
    {
        /// <summary>
        /// Kind and Id are fixed after construction, so the Key derived from them never changes for
        /// a component object.
        /// </summary>
        public ShellyComponent(ComponentKind kind, int id)
        {
            Kind = kind;
            Id = id;
        }

        public ComponentKind Kind { get; private set; }

        public int Id { get; private set; }

        /// <summary>Stable key, e.g. "light:0".</summary>
        public string Key
        {
            // Invariant culture keeps the id digits unlocalized. Light id 0 gives "light:0", which
            // TryParseKey reads back as the same pair.
            get { return ShellyParser.KindName(Kind) + ":" + Id.ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>Component name (empty when none is configured).</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Stays null until a status report carries "output". Level treats null the same as off.
        /// </summary>
        public bool? Output { get; set; }

        /// <summary>Light/RGB/RGBW brightness percentage 0-100.</summary>
        public double? Brightness { get; set; }

        /// <summary>Red/green/blue channels 0-255.</summary>
        public int[] Rgb { get; set; }

        /// <summary>RGBW white channel 0-255.</summary>
        public double? White { get; set; }

        /// <summary>
        /// Filled from "apower" in switch, light and cover status objects.
        /// </summary>
        public double? Power { get; set; }

        /// <summary>
        /// Assigned whenever the status contains "current_pos", taking whatever Num yields for it,
        /// including null.
        /// </summary>
        public double? Position { get; set; }

        /// <summary>
        /// Raw "state" string of a cover status, kept as reported.
        /// </summary>
        public string CoverState { get; set; } = string.Empty;

        /// <summary>
        /// Assigned whenever the status has a "state" key, taking whatever Bool yields for it,
        /// including null.
        /// </summary>
        public bool? InputState { get; set; }

        /// <summary>
        /// Lower-cased "type" from an input's config. It is saved by ToJsonObject and is part of
        /// Signature.
        /// </summary>
        public string InputType { get; set; } = string.Empty;

        /// <summary>
        /// Filled from "tC" of a temperature status.
        /// </summary>
        public double? TemperatureC { get; set; }

        /// <summary>
        /// Filled from "rh" of a humidity status.
        /// </summary>
        public double? Humidity { get; set; }

        /// <summary>Whether this function switches an output (vs. a pure sensor).</summary>
        public bool IsOutput { get { return Kind == ComponentKind.Switch || Kind == ComponentKind.Light || Kind == ComponentKind.Rgb || Kind == ComponentKind.Rgbw; } }

        /// <summary>Whether this output has its own brightness.</summary>
        public bool IsDimmable { get { return Kind == ComponentKind.Light || Kind == ComponentKind.Rgb || Kind == ComponentKind.Rgbw; } }

        /// <summary>
        /// Only these kinds have "rgb" and "white" read in ApplyComponentStatus, and "white" is
        /// used only for Rgbw.
        /// </summary>
        public bool IsColor { get { return Kind == ComponentKind.Rgb || Kind == ComponentKind.Rgbw; } }

        /// <summary>Output level 0-100: 0 when off, 100 for non-dimmable outputs, else the brightness (at least 1).</summary>
        public double Level { get { return Output == true ? (IsDimmable ? Math.Max(1.0, Math.Min(100.0, Brightness ?? 100.0)) : 100.0) : 0.0; } }
    }

    /// <summary>
    /// In-memory model of one Shelly device.
    /// </summary>
    public sealed class ShellyDevice
    {
        /// <summary>
        /// A null address becomes empty. Ip cannot change afterwards and is the last fallback of
        /// DisplayName.
        /// </summary>
        public ShellyDevice(string ip)
        {
            Ip = ip ?? string.Empty;
        }

        /// <summary>LAN address of the device.</summary>
        public string Ip { get; private set; }

        /// <summary>Normalized MAC (lower-case, no separators).</summary>
        public string Mac { get; set; } = string.Empty;

        /// <summary>Shelly device id.</summary>
        public string DeviceId { get; set; } = string.Empty;

        /// <summary>
        /// Model, App, DeviceId and Firmware keep their previous value when a device info reply
        /// lacks them.
        /// </summary>
        public string Model { get; set; } = string.Empty;

        /// <summary>App code, e.g. "Pro2" or "1PMG3".</summary>
        public string App { get; set; } = string.Empty;

        /// <summary>
        /// Overwritten only by a non-empty name, either from device info or from sys.device.name in
        /// the config.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Taken from "ver" in device info and saved under the same key.
        /// </summary>
        public string Firmware { get; set; } = string.Empty;

        /// <summary>
        /// Stays 0 until ApplyDeviceInfo accepts a reply with gen 2 or higher.
        /// </summary>
        public int Gen { get; set; }

        /// <summary>Whether device authentication is enabled on the device.</summary>
        public bool AuthEnabled { get; set; }

        /// <summary>Known components of the device.</summary>
        public List<ShellyComponent> Components { get; } = new List<ShellyComponent>();

        /// <summary>
        /// Online, Rssi, Error and Push are not written by ToJsonObject, so a device read back by
        /// ListFromJson starts with their defaults.
        /// </summary>
        public bool Online { get; set; }

        /// <summary>
        /// Set from wifi.rssi by ApplyStatus, with the fraction dropped by the int cast.
        /// </summary>
        public int? Rssi { get; set; }

        /// <summary>Last error text (not persisted).</summary>
        public string Error { get; set; } = string.Empty;

        public bool Push { get; set; }

        /// <summary>Whether the device identity (MAC) is known.</summary>
        public bool Known { get { return Mac.Length > 0; } }

        /// <summary>
        /// Display name: device name, else "Shelly " + app, else "Shelly " + ip.
        /// </summary>
        public string DisplayName
        {
            // Example: with Name empty and App "Pro2" the result is "Shelly Pro2". With both empty
            // it is "Shelly " plus the IP.
            get
            {
                if (!string.IsNullOrEmpty(Name)) return Name;
                if (!string.IsNullOrEmpty(App)) return "Shelly " + App;
                return "Shelly " + Ip;
            }
        }

        /// <summary>
        /// The comparison is ordinal, so "LIGHT:0" does not find "light:0" even though TryParseKey
        /// accepts both. Returns null when nothing matches. ApplyStatus looks up status keys with
        /// this.
        /// </summary>
        public ShellyComponent Find(string key)
        {
            return Components.FirstOrDefault(c => string.Equals(c.Key, key, StringComparison.Ordinal));
        }

        /// <summary>
        /// Matches on the parsed pair, so it does not depend on how the key text is spelled.
        /// </summary>
        public ShellyComponent Find(ComponentKind kind, int id)
        {
            return Components.FirstOrDefault(c => c.Kind == kind && c.Id == id);
        }

        /// <summary>
        /// Digest of the device identity and its component labels.
        /// </summary>
        public string Signature
        {
            get
            {
                // A plain concatenation: the identity fields joined with "|", then "#", then each
                // component as key=name/inputType joined with commas. Component order and every
                // saved label change it; live state such as output or power does not.
                return string.Join("|", new[] { Mac, DeviceId, Model, App, Name, Firmware }) + "#"
                     + string.Join(",", Components.Select(c => c.Key + "=" + c.Name + "/" + c.InputType));
            }
        }

        /// <summary>
        /// Plain-data form of the device for serialization.
        /// </summary>
        public Dictionary<string, object> ToJsonObject()
        {
            // Short keys and only saved fields. Gen is stored as a double, the numeric type
            // ReadRgb expects from parsed JSON, and FromJsonObject reads it back through Num.
            return new Dictionary<string, object>
            {
                { "ip", Ip },
                { "mac", Mac },
                { "id", DeviceId },
                { "model", Model },
                { "app", App },
                { "name", Name },
                { "gen", (double)Gen },
                { "ver", Firmware },
                { "auth", AuthEnabled },
                { "comps", Components.Select(c => (object)new Dictionary<string, object>
                    { { "key", c.Key }, { "name", c.Name }, { "itype", c.InputType } }).ToList() }
            };
        }

        /// <summary>Reads the form written by ToJsonObject.</summary>
        public static ShellyDevice FromJsonObject(Dictionary<string, object> o)
        {
            // A missing object or an empty "ip" yields null, and ListFromJson skips such entries.
            if (o == null) return null;
            string ip = JsonExtensions.Str(o, "ip");
            if (string.IsNullOrEmpty(ip)) return null;
            // Absent fields fall back to empty strings, gen 0 and auth false.
            ShellyDevice dev = new ShellyDevice(ip)
            {
                Mac = JsonExtensions.Str(o, "mac") ?? string.Empty,
                DeviceId = JsonExtensions.Str(o, "id") ?? string.Empty,
                Model = JsonExtensions.Str(o, "model") ?? string.Empty,
                App = JsonExtensions.Str(o, "app") ?? string.Empty,
                Name = JsonExtensions.Str(o, "name") ?? string.Empty,
                Gen = (int)(JsonExtensions.Num(o, "gen") ?? 0),
                Firmware = JsonExtensions.Str(o, "ver") ?? string.Empty,
                AuthEnabled = JsonExtensions.Bool(o, "auth") ?? false
            };
            // A missing "comps" gives a device with no components. Entries that are not objects,
            // or whose key TryParseKey rejects, are dropped.
            foreach (object item in JsonExtensions.Arr(o, "comps") ?? new List<object>())
            {
                Dictionary<string, object> c = item as Dictionary<string, object>;
                ComponentKind kind; int id;
                if (c != null && ShellyParser.TryParseKey(JsonExtensions.Str(c, "key"), out kind, out id))
                    dev.Components.Add(new ShellyComponent(kind, id)
                    {
                        Name = JsonExtensions.Str(c, "name") ?? string.Empty,
                        InputType = JsonExtensions.Str(c, "itype") ?? string.Empty
                    });
            }
            return dev;
        }

        /// <summary>
        /// Serializes all devices with a known identity as a JSON array.
        /// </summary>
        public static string ListToJson(IEnumerable<ShellyDevice> devices)
        {
            // Only devices with a MAC are written, so addresses never confirmed by ApplyDeviceInfo
            // are not saved.
            return MiniJson.Serialize(devices.Where(d => d.Known).Select(d => (object)d.ToJsonObject()).ToList());
        }

        public static List<ShellyDevice> ListFromJson(string json)
        {
            List<ShellyDevice> devices = new List<ShellyDevice>();
            // Null or empty text gives an empty list rather than null.
            if (string.IsNullOrEmpty(json)) return devices;
            try
            {
                // A root that is not an array also gives an empty list.
                List<object> arr = MiniJson.Parse(json) as List<object>;
                if (arr == null) return devices;
                foreach (object item in arr)
                {
                    // Entries without an "ip" come back null and are skipped.
                    ShellyDevice dev = FromJsonObject(item as Dictionary<string, object>);
                    if (dev != null) devices.Add(dev);
                }
            }
            catch { /* unreadable input yields what was read so far */ }
            return devices;
        }
    }

    /// <summary>An input event reported by the device.</summary>
    public sealed class ShellyInputEvent
    {
        /// <summary>
        /// A null event name is stored as empty.
        /// </summary>
        public ShellyInputEvent(int inputId, string eventName)
        {
            InputId = inputId;
            EventName = eventName ?? string.Empty;
        }

        public int InputId { get; private set; }

        public string EventName { get; private set; }
    }

    /// <summary>
    /// Parsing and protocol rules for the Shelly Gen2/3 API: device info, configuration,
    /// status, input events and RPC request paths.
    /// </summary>
    public static class ShellyParser
    {
        /// <summary>Lower-case kind names used in component keys.</summary>
        public static string KindName(ComponentKind kind)
        {
            // Kinds not listed fall back to the lower-cased enum name. Those names are not among
            // the ones TryParseKey accepts.
            switch (kind)
            {
                case ComponentKind.Switch: return "switch";
                case ComponentKind.Light: return "light";
                case ComponentKind.Rgb: return "rgb";
                case ComponentKind.Rgbw: return "rgbw";
                case ComponentKind.Cover: return "cover";
                case ComponentKind.Input: return "input";
                case ComponentKind.Temperature: return "temperature";
                case ComponentKind.Humidity: return "humidity";
                default: return kind.ToString().ToLowerInvariant();
            }
        }

        /// <summary>RPC namespace of a kind.</summary>
        public static string RpcNamespace(ComponentKind kind)
        {
            // Differs from KindName only in case, with RGB and RGBW fully upper-case.
            switch (kind)
            {
                case ComponentKind.Switch: return "Switch";
                case ComponentKind.Light: return "Light";
                case ComponentKind.Rgb: return "RGB";
                case ComponentKind.Rgbw: return "RGBW";
                case ComponentKind.Cover: return "Cover";
                case ComponentKind.Input: return "Input";
                case ComponentKind.Temperature: return "Temperature";
                case ComponentKind.Humidity: return "Humidity";
                default: return kind.ToString();
            }
        }

        /// <summary>Splits a component key like "LIGHT:200" (kind part matches case-insensitively).</summary>
        public static bool TryParseKey(string key, out ComponentKind kind, out int id)
        {
            // On failure the out values are Switch and 0, so callers must check the return value.
            kind = ComponentKind.Switch;
            id = 0;
            if (string.IsNullOrEmpty(key)) return false;
            int colon = key.IndexOf(':');
            // The first colon splits the key. A colon at position 0 (no kind part) is rejected,
            // and "light:1:2" fails because "1:2" is not an integer.
            if (colon <= 0) return false;
            // NumberStyles.Integer allows surrounding whitespace and a sign, so "light: -1" parses
            // as id -1.
            if (!int.TryParse(key.Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                return false;
            // Config entries such as "sys" or "wifi" have no colon and are already rejected above.
            // "LIGHT:200" gives Light with id 200.
            switch (key.Substring(0, colon).ToLowerInvariant())
            {
                case "switch": kind = ComponentKind.Switch; return true;
                case "light": kind = ComponentKind.Light; return true;
                case "rgb": kind = ComponentKind.Rgb; return true;
                case "rgbw": kind = ComponentKind.Rgbw; return true;
                case "cover": kind = ComponentKind.Cover; return true;
                case "input": kind = ComponentKind.Input; return true;
                case "temperature": kind = ComponentKind.Temperature; return true;
                case "humidity": kind = ComponentKind.Humidity; return true;
                default: return false;
            }
        }

        /// <summary>Parses a JSON object root; null when the text is no valid object.</summary>
        public static Dictionary<string, object> ParseObject(string json)
        {
            // Null for empty text, for text MiniJson throws on, and for a root that is not an
            // object, such as an array.
            if (string.IsNullOrEmpty(json)) return null;
            try { return MiniJson.Parse(json) as Dictionary<string, object>; }
            catch { return null; }
        }

        /// <summary>Accepts generation 2 and later with a non-empty MAC.</summary>
        public static bool ApplyDeviceInfo(ShellyDevice device, Dictionary<string, object> info)
        {
            // All checks come before any write, so a rejected reply leaves the device unchanged.
            if (info == null) return false;
            int gen = (int)(JsonExtensions.Num(info, "gen") ?? 0);
            string mac = NormalizeMac(JsonExtensions.Str(info, "mac"));
            // Example: gen 1, or a MAC with no hex digits, returns false.
            if (gen < 2 || mac.Length == 0) return false;
            device.Gen = gen;
            device.Mac = mac;
            // Missing string fields keep the old values. A missing "auth_en", by contrast, resets
            // AuthEnabled to false.
            device.DeviceId = JsonExtensions.Str(info, "id") ?? device.DeviceId;
            device.Model = JsonExtensions.Str(info, "model") ?? device.Model;
            device.App = JsonExtensions.Str(info, "app") ?? device.App;
            device.Firmware = JsonExtensions.Str(info, "ver") ?? device.Firmware;
            device.AuthEnabled = JsonExtensions.Bool(info, "auth_en") ?? false;
            string name = JsonExtensions.Str(info, "name");
            if (!string.IsNullOrEmpty(name)) device.Name = name;
            return true;
        }

        /// <summary>Lower-case hex characters only ("BC:FF:FE:12" == "bcfffe12").</summary>
        public static string NormalizeMac(string mac)
        {
            // A null or empty MAC gives empty, which ApplyDeviceInfo rejects.
            if (string.IsNullOrEmpty(mac)) return string.Empty;
            // Keeps hex digits only: "BC:FF:FE:12" becomes "bcfffe12". Letters beyond f and
            // separators are dropped.
            return new string(mac.Where(Uri.IsHexDigit).ToArray()).ToLowerInvariant();
        }

        /// <summary>
        /// Config snapshot -> component list. Every "kind:id" entry becomes a component;
        /// an optional sys.device.name sets the device name.
        /// </summary>
        public static void ApplyConfig(ShellyDevice device, Dictionary<string, object> config)
        {
            // A null config leaves the existing components untouched.
            if (config == null) return;
            // Existing components are indexed so that objects for keys still present are reused
            // and keep their live state (output, brightness and so on).
            Dictionary<string, ShellyComponent> existing = device.Components.ToDictionary(c => c.Key, StringComparer.Ordinal);
            List<ShellyComponent> result = new List<ShellyComponent>();
            foreach (KeyValuePair<string, object> kv in config)
            {
                ComponentKind kind; int id;
                if (!TryParseKey(kv.Key, out kind, out id)) continue;
                Dictionary<string, object> comp = kv.Value as Dictionary<string, object>;
                // The lookup uses the raw config key, compared ordinally, so a key spelled in
                // another case builds a fresh component instead.
                ShellyComponent c = existing.TryGetValue(kv.Key, out ShellyComponent old) ? old : new ShellyComponent(kind, id);
                // The name resets to empty when the entry has none or is not an object.
                c.Name = comp != null ? (JsonExtensions.Str(comp, "name") ?? string.Empty) : string.Empty;
                // Only inputs get their type refreshed, lower-cased. Other kinds keep whatever
                // InputType they had.
                if (kind == ComponentKind.Input)
                    c.InputType = (comp != null ? (JsonExtensions.Str(comp, "type") ?? string.Empty) : string.Empty).ToLowerInvariant();
                result.Add(c);
            }
            // Components missing from the config are dropped here, along with their live state.
            device.Components.Clear();
            // Sorted by the numeric value of Kind, then by id, so Signature and saved lists have a
            // stable order.
            device.Components.AddRange(result.OrderBy(c => (int)c.Kind).ThenBy(c => c.Id));
            Dictionary<string, object> sys = JsonExtensions.Obj(config, "sys");
            Dictionary<string, object> sysDevice = sys != null ? JsonExtensions.Obj(sys, "device") : null;
            string deviceName = sysDevice != null ? JsonExtensions.Str(sysDevice, "name") : null;
            // The device name changes only when sys.device.name is present and non-empty.
            if (!string.IsNullOrEmpty(deviceName)) device.Name = deviceName;
        }

        /// <summary>
        /// Merges a status object into the device. Returns the keys of the components
        /// whose state changed.
        /// </summary>
        public static List<string> ApplyStatus(ShellyDevice device, Dictionary<string, object> status)
        {
            List<string> changed = new List<string>();
            // A null status gives an empty list and no changes.
            if (status == null) return changed;
            Dictionary<string, object> wifi = JsonExtensions.Obj(status, "wifi");
            // RSSI is read only when present. Example: -61.7 is truncated to -61.
            if (wifi != null && JsonExtensions.Num(wifi, "rssi") != null)
                device.Rssi = (int)JsonExtensions.Num(wifi, "rssi").Value;
            // Keys whose value is not an object, or that match no known component (for example
            // "sys", or a component not in the last config), are ignored.
            foreach (KeyValuePair<string, object> kv in status)
            {
                Dictionary<string, object> s = kv.Value as Dictionary<string, object>;
                if (s == null) continue;
                ShellyComponent c = device.Find(kv.Key);
                if (c != null && ApplyComponentStatus(c, s))
                    changed.Add(c.Key);
            }
            return changed;
        }

        /// <summary>
        /// Merges one component's status object. Lights prefer the transition target
        /// over the current values.
        /// </summary>
        private static bool ApplyComponentStatus(ShellyComponent c, Dictionary<string, object> s)
        {
            // State is compared as a string before and after the merge, so a report that repeats
            // the current values is not counted as a change.
            string before = Snapshot(c);
            Dictionary<string, object> transition = JsonExtensions.Obj(s, "transition");
            // A light in transition reports its end state under transition.target. Reading it
            // first makes the model show the level being moved to.
            Dictionary<string, object> target = transition != null ? JsonExtensions.Obj(transition, "target") : null;
            switch (c.Kind)
            {
                case ComponentKind.Switch:
                    // Each field is written only when present, so partial status reports keep
                    // older values.
                    if (JsonExtensions.Bool(s, "output") != null) c.Output = JsonExtensions.Bool(s, "output");
                    if (JsonExtensions.Num(s, "apower") != null) c.Power = JsonExtensions.Num(s, "apower");
                    break;
                case ComponentKind.Light:
                case ComponentKind.Rgb:
                case ComponentKind.Rgbw:
                    // The target output wins. The current output is used only when no target
                    // output exists.
                    if (target != null && JsonExtensions.Bool(target, "output") != null) c.Output = JsonExtensions.Bool(target, "output");
                    else if (JsonExtensions.Bool(s, "output") != null) c.Output = JsonExtensions.Bool(s, "output");
                    double? br = target != null ? JsonExtensions.Num(target, "brightness") : null;
                    if (br == null) br = JsonExtensions.Num(s, "brightness");
                    // Clamped to 0-100. Example: a target of 40 while the current value is 10
                    // stores 40, and 150 stores 100.
                    if (br != null) c.Brightness = Math.Max(0.0, Math.Min(100.0, br.Value));
                    if (JsonExtensions.Num(s, "apower") != null) c.Power = JsonExtensions.Num(s, "apower");
                    if (c.IsColor)
                    {
                        // The target colour is used when it reads as three numbers. Otherwise the
                        // current "rgb" is used, and if neither reads, the old value stays.
                        int[] rgb = (target != null ? ReadRgb(JsonExtensions.Arr(target, "rgb")) : null) ?? ReadRgb(JsonExtensions.Arr(s, "rgb"));
                        if (rgb != null) c.Rgb = rgb;
                        double? w = target != null ? JsonExtensions.Num(target, "white") : null;
                        if (w == null) w = JsonExtensions.Num(s, "white");
                        // Clamped to 0-255 and stored only for Rgbw. An Rgb component ignores any
                        // "white" value.
                        if (w != null && c.Kind == ComponentKind.Rgbw) c.White = Math.Max(0.0, Math.Min(255.0, w.Value));
                    }
                    break;
                case ComponentKind.Cover:
                    if (JsonExtensions.Str(s, "state") != null) c.CoverState = JsonExtensions.Str(s, "state");
                    // The key's presence, not a non-null value, decides the write, so a position
                    // can go back to null.
                    if (s.ContainsKey("current_pos")) c.Position = JsonExtensions.Num(s, "current_pos");
                    if (JsonExtensions.Num(s, "apower") != null) c.Power = JsonExtensions.Num(s, "apower");
                    break;
                case ComponentKind.Input:
                    // As with cover position, the presence of "state" decides, so the input state
                    // can become null.
                    if (s.ContainsKey("state")) c.InputState = JsonExtensions.Bool(s, "state");
                    break;
                case ComponentKind.Temperature:
                    // Only numeric "tC" values are taken.
                    if (JsonExtensions.Num(s, "tC") != null) c.TemperatureC = JsonExtensions.Num(s, "tC");
                    break;
                case ComponentKind.Humidity:
                    if (JsonExtensions.Num(s, "rh") != null) c.Humidity = JsonExtensions.Num(s, "rh");
                    break;
            }
            // True when any field's text form differs, which decides whether ApplyStatus lists the
            // key.
            return !string.Equals(before, Snapshot(c), StringComparison.Ordinal);
        }

        private static string Snapshot(ShellyComponent c)
        {
            // Nulls join as empty text and colours compare by their values, so a new array with
            // the same numbers is not a change.
            return string.Join(";", new object[] { c.Output, c.Brightness, c.Rgb == null ? string.Empty : string.Join(",", c.Rgb), c.White, c.Power, c.Position, c.CoverState, c.InputState, c.TemperatureC, c.Humidity });
        }

        private static int[] ReadRgb(List<object> arr)
        {
            // Fewer than three entries gives null. Entries after the third are ignored.
            if (arr == null || arr.Count < 3) return null;
            int[] rgb = new int[3];
            for (int i = 0; i < 3; i++)
            {
                // One non-number rejects the whole colour, so no partial colour is stored.
                if (!(arr[i] is double)) return null;
                // Rounded, then clamped. Math.Round rounds halves to even, so 127.5 gives 128 and
                // 128.5 gives 128. 300 gives 255 and -3 gives 0.
                rgb[i] = (int)Math.Max(0.0, Math.Min(255.0, Math.Round((double)arr[i])));
            }
            return rgb;
        }

        /// <summary>Input events: entries with component "input:N" and a non-empty "event".</summary>
        public static List<ShellyInputEvent> ParseEvents(Dictionary<string, object> parameters)
        {
            List<ShellyInputEvent> result = new List<ShellyInputEvent>();
            // Missing parameters or a missing "events" array give an empty list.
            List<object> events = parameters != null ? JsonExtensions.Arr(parameters, "events") : null;
            if (events == null) events = new List<object>();
            foreach (object item in events)
            {
                Dictionary<string, object> e = item as Dictionary<string, object>;
                ComponentKind kind; int id;
                // Only input components count. Example: component "input:1" with event
                // "single_push" gives input 1 and that name. Switch or cover events are skipped.
                if (e == null || !TryParseKey(JsonExtensions.Str(e, "component"), out kind, out id) || kind != ComponentKind.Input) continue;
                string name = JsonExtensions.Str(e, "event");
                // Events with a missing or empty name are dropped.
                if (!string.IsNullOrEmpty(name)) result.Add(new ShellyInputEvent(id, name));
            }
            return result;
        }

        /// <summary>
        /// URL-query form of a value: bool true/false, double and int in invariant
        /// culture, integer array "[r,g,b]", everything else escaped.
        /// </summary>
        public static string QueryValue(object value)
        {
            // Lower-case literals, not bool.ToString's "True".
            if (value is bool) return (bool)value ? "true" : "false";
            // At most three decimals with no trailing zeros: 42.56789 gives "42.568", 50.0 gives
            // "50", and 0.0001 gives "0".
            if (value is double) return ((double)value).ToString("0.###", CultureInfo.InvariantCulture);
            if (value is int) return ((int)value).ToString(CultureInfo.InvariantCulture);
            int[] intArray = value as int[];
            // Example: {255,0,10} gives "[255,0,10]", with the brackets and commas left unescaped.
            if (intArray != null) return "[" + string.Join(",", intArray.Select(x => x.ToString(CultureInfo.InvariantCulture))) + "]";
            // Everything else is percent-escaped: "Kitchen Lamp" gives "Kitchen%20Lamp".
            return Uri.EscapeDataString(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty);
        }

        /// <summary>Builds "/rpc/<method>?k=v&k2=v2" (null-valued pairs skipped).</summary>
        public static string BuildRpcPath(string method, IEnumerable<KeyValuePair<string, object>> parameters)
        {
            // The method name and parameter keys are inserted without escaping. Only values pass
            // through QueryValue.
            string path = "/rpc/" + method;
            // Null parameters are treated as none. Pairs with a null value are dropped rather than
            // sent empty.
            List<string> pairs = (parameters ?? Enumerable.Empty<KeyValuePair<string, object>>())
                .Where(p => p.Value != null)
                .Select(p => p.Key + "=" + QueryValue(p.Value)).ToList();
            // Example: "Light.Set" with id=0, on=true and brightness=null gives
            // "/rpc/Light.Set?id=0&on=true".
            return pairs.Count == 0 ? path : path + "?" + string.Join("&", pairs);
        }
    }

    /// <summary>One HTTP response as seen by the Shelly transport layer.</summary>
    public sealed class ShellyHttpResult
    {
        /// <summary>
        /// A null body becomes empty. The challenge stays null when the response had none.
        /// </summary>
        public ShellyHttpResult(int status, string body, string authenticate = null)
        {
            Status = status;
            Body = body ?? string.Empty;
            Authenticate = authenticate;
        }

        /// <summary>HTTP status code, 0 = transport failure.</summary>
        public int Status { get; private set; }

        public string Body { get; private set; }

        /// <summary>WWW-Authenticate header of the response (null when absent).</summary>
        public string Authenticate { get; private set; }
    }

    /// <summary>
    /// The device transport: one plain HTTP GET per call, with an optional
    /// Authorization header supplied by the caller.
    /// </summary>
    public sealed class HttpClientShellyHttp : IShellyHttp, IDisposable
    {
        /// <summary>
        /// One client is shared by every call. A request still running after 8 seconds is cancelled
        /// by HttpClient, and GetAsync reports that as status 0.
        /// </summary>
        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };

        public async Task<ShellyHttpResult> GetAsync(string host, string pathAndQuery, string authorization, CancellationToken token)
        {
            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, "http://" + host + pathAndQuery))
                {
                    // TryAddWithoutValidation passes the caller's header text through without
                    // parsing it.
                    if (!string.IsNullOrEmpty(authorization)) request.Headers.TryAddWithoutValidation("Authorization", authorization);
                    using (HttpResponseMessage response = await _http.SendAsync(request, token).ConfigureAwait(false))
                    {
                        string text = response.Content != null ? await response.Content.ReadAsStringAsync().ConfigureAwait(false) : string.Empty;
                        string challenge = null;
                        // The WWW-Authenticate values are joined into one string so the caller can
                        // build an answer to the challenge.
                        if (response.Headers.WwwAuthenticate.Count > 0) challenge = response.Headers.WwwAuthenticate.ToString();
                        return new ShellyHttpResult((int)response.StatusCode, text, challenge);
                    }
                }
            }
            catch (Exception) when (!token.IsCancellationRequested)
            {
                // Any failure while the caller's token is not cancelled, including a timeout or a
                // send after Dispose, becomes status 0 with an empty body. When the token is
                // cancelled, the exception propagates.
                return new ShellyHttpResult(0, string.Empty);
            }
        }

        public void Dispose()
        {
            // Disposes the shared client. Later calls fail and come back as status 0.
            _http.Dispose();
        }
    }

}
