// Stand-in for a Shelly Gen2 device: its components and the RPC methods that read and change them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace ShellyStandIn
{
    public sealed partial class ShellyDeviceServer
    {
        private static readonly Dictionary<string, string> Namespaces = new Dictionary<string, string>
        {
            ["Switch"] = "switch", ["Light"] = "light", ["RGB"] = "rgb", ["RGBW"] = "rgbw", ["Cover"] = "cover",
            ["Input"] = "input", ["Temperature"] = "temperature", ["Humidity"] = "humidity"
        };

        /// <summary>Runs one RPC (caller holds _gate); the result is serialized as the answer.</summary>
        private object Dispatch(string method, Dictionary<string, string> p)
        {
            int dot = method.IndexOf('.');
            string ns = dot > 0 ? method.Substring(0, dot) : method;
            string action = dot > 0 ? method.Substring(dot + 1) : string.Empty;
            if (ns == "Shelly")
            {
                if (action == "GetConfig") return Config();
                if (action == "GetStatus") return FullStatus();
                // The delay before going down is fixed at 150 ms, and a delay_ms argument is
                // ignored. A real device waits for delay_ms when it is given.
                if (action == "Reboot")
                {
                    // Answers first, then goes down.
                    Task.Delay(150).ContinueWith(_ => Reboot());
                    return null;
                }
            }
            string kind;
            if (Namespaces.TryGetValue(ns, out kind))
            {
                bool output = kind == "switch" || kind == "light" || kind == "rgb" || kind == "rgbw";
                if (action == "GetStatus") return Find(kind, p).Status();
                // Set and Toggle answer null here. A real device answers with was_on, the output
                // as it was before the call.
                if (output && action == "Set") { Set(Find(kind, p), p); return null; }
                if (output && action == "Toggle") { Change(Find(kind, p), x => x.Output = !x.Output); return null; }
                if (kind == "cover")
                {
                    switch (action)
                    {
                        // Open and Close ignore a duration argument. A real device uses that
                        // argument to stop the move after that many seconds.
                        case "Open": Move(Find(kind, p), 100); return null;
                        case "Close": Move(Find(kind, p), 0); return null;
                        case "GoToPosition":
                            Component c = Find(kind, p);
                            // Only an absolute pos is read. A real device also accepts rel for a
                            // relative move, which here is not read, so a call with rel alone
                            // gives the missing-pos error.
                            double? pos = Num(p, "pos");
                            if (pos == null) throw Invalid("Missing required argument 'pos'!");
                            Move(c, Math.Max(0, Math.Min(100, pos.Value)));
                            return null;
                        case "Stop": Change(Find(kind, p), x => x.Halt()); return null;
                    }
                }
            }
            throw new RpcException(404, 404, "No handler for " + method);
        }

        private void Set(Component c, Dictionary<string, string> p)
        {
            bool? on = Bool(p, "on");
            double? brightness = Num(p, "brightness");
            double? white = Num(p, "white");
            int[] rgb = Rgb(p);
            Num(p, "transition_duration");  // accepted; changes apply at once
            if (c.Kind == "switch" && on == null) throw Invalid("Missing required argument 'on'!");
            Change(c, x =>
            {
                if (on != null) x.Output = on.Value;
                if (brightness != null && x.IsDimmable) x.Brightness = Math.Max(0, Math.Min(100, brightness.Value));
                if (rgb != null && x.Rgb != null) x.Rgb = rgb;
                if (white != null && x.Kind == "rgbw") x.White = Math.Max(0, Math.Min(255, white.Value));
            });
        }

        /// <summary>Starts a cover towards a target; it moves on the mover timer.</summary>
        private void Move(Component c, double target)
        {
            Change(c, x =>
            {
                x.Target = target;
                if (Math.Round(x.Pos) == target) { x.Pos = target; x.Halt(); }
                else x.State = target > x.Pos ? "opening" : "closing";
            });
        }

        private Dictionary<string, object> Info()
        {
            return new Dictionary<string, object>
            {
                ["id"] = _id, ["mac"] = _mac, ["model"] = "S" + _app.ToUpperInvariant() + "-STANDIN", ["gen"] = 2,
                ["ver"] = "1.0.0", ["app"] = _app, ["auth_en"] = _password != null, ["name"] = _name
            };
        }

        private Dictionary<string, object> Config()
        {
            Dictionary<string, object> config = new Dictionary<string, object>();
            foreach (Component c in _components)
            {
                // Each component config holds only name, plus type for inputs. A real device also
                // returns the id and the settings of that kind.
                Dictionary<string, object> o = new Dictionary<string, object> { ["name"] = null };
                if (c.Kind == "input") o["type"] = c.Type;
                config[c.Key] = o;
            }
            config["sys"] = new Dictionary<string, object>
            {
                ["device"] = new Dictionary<string, object> { ["name"] = _name }
            };
            return config;
        }

        private Dictionary<string, object> FullStatus()
        {
            // Besides the components, this status holds only wifi rssi. A real device also reports
            // sys, cloud and other sections.
            Dictionary<string, object> status = new Dictionary<string, object>
            {
                ["wifi"] = new Dictionary<string, object> { ["rssi"] = -55 }
            };
            foreach (Component c in _components) status[c.Key] = c.Status();
            return status;
        }

        // ---------------- arguments ----------------

        private Component Find(string kind, Dictionary<string, string> p)
        {
            double? id = Num(p, "id");
            if (id == null) throw Invalid("Missing required argument 'id'!");
            Component c = _components.FirstOrDefault(x => x.Kind == kind && x.Id == id.Value);
            if (c == null) throw new RpcException(400, -105, "Argument 'id', value " + p["id"] + " not found!");
            return c;
        }

        private static bool? Bool(Dictionary<string, string> p, string key)
        {
            string v;
            if (!p.TryGetValue(key, out v)) return null;
            if (v == "true") return true;
            if (v == "false") return false;
            throw Invalid("Argument '" + key + "' must be a boolean!");
        }

        private static double? Num(Dictionary<string, string> p, string key)
        {
            string v;
            double d;
            if (!p.TryGetValue(key, out v)) return null;
            if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            throw Invalid("Argument '" + key + "' must be a number!");
        }

        private static int[] Rgb(Dictionary<string, string> p)
        {
            string v;
            if (!p.TryGetValue("rgb", out v)) return null;
            double d = 0;
            int[] rgb = v.Trim().TrimStart('[').TrimEnd(']').Split(',')
                .Select(x => double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? (int)Math.Max(0, Math.Min(255, Math.Round(d))) : -1).ToArray();
            if (rgb.Length != 3 || rgb.Contains(-1)) throw Invalid("Argument 'rgb' must be [r,g,b]!");
            return rgb;
        }

        private static RpcException Invalid(string message)
        {
            return new RpcException(400, -103, message);
        }

        /// <summary>An RPC error: HTTP status plus the Shelly error code and message.</summary>
        private sealed class RpcException : Exception
        {
            public RpcException(int http, int code, string message) : base(message)
            {
                Http = http;
                Code = code;
            }

            public int Http { get; }
            public int Code { get; }
        }

        /// <summary>One component and its state.</summary>
        private sealed class Component
        {
            public string Kind, Type = string.Empty, State = "closed";
            public int Id;
            public bool Output;
            public bool? InputState;
            public double Brightness = 100, White, Pos, TempC = 21.5, Rh = 45;
            public double? Target;
            public int[] Rgb;

            public string Key { get { return Kind + ":" + Id.ToString(CultureInfo.InvariantCulture); } }
            public bool IsOutput { get { return Kind == "switch" || IsDimmable; } }
            public bool IsDimmable { get { return Kind == "light" || Kind == "rgb" || Kind == "rgbw"; } }

            /// <summary>Reads "kind:id" or "input:id=type".</summary>
            public static Component Parse(string item)
            {
                string[] parts = item.Split('=');
                string[] key = parts[0].Split(':');
                string kind = key[0].Trim().ToLowerInvariant();
                if (key.Length != 2 || !Namespaces.ContainsValue(kind)) throw new ArgumentException("bad component '" + item + "'");
                Component c = new Component { Kind = kind, Id = int.Parse(key[1], CultureInfo.InvariantCulture) };
                if (kind == "input") c.Type = parts.Length > 1 ? parts[1].Trim().ToLowerInvariant() : "button";
                if (c.Type == "switch") c.InputState = false;
                if (kind == "rgb" || kind == "rgbw") c.Rgb = new[] { 255, 255, 255 };
                return c;
            }

            /// <summary>Stops a cover where it is.</summary>
            public void Halt()
            {
                Target = null;
                State = Math.Round(Pos) >= 100 ? "open" : Math.Round(Pos) <= 0 ? "closed" : "stopped";
            }

            public Dictionary<string, object> Status()
            {
                // Statuses here have no id field, which a real device includes in every component
                // status.
                Dictionary<string, object> s = new Dictionary<string, object>();
                switch (Kind)
                {
                    case "switch":
                        s["output"] = Output;
                        // This is a fixed 60 W while on and 0 while off, where a real device with
                        // metering reports measured power along with voltage and current.
                        s["apower"] = Output ? 60.0 : 0.0;
                        break;
                    case "light":
                    case "rgb":
                    case "rgbw":
                        s["output"] = Output;
                        s["brightness"] = Brightness;
                        if (Rgb != null) s["rgb"] = Rgb.ToArray();
                        if (Kind == "rgbw") s["white"] = White;
                        break;
                    case "cover":
                        s["state"] = State;
                        s["current_pos"] = Math.Round(Pos);
                        s["apower"] = Target != null ? 80.0 : 0.0;
                        break;
                    case "input":
                        s["state"] = InputState;
                        break;
                    case "temperature":
                        // Only tC is reported; a real device also gives tF.
                        s["tC"] = Math.Round(TempC, 1);
                        break;
                    case "humidity":
                        s["rh"] = Math.Round(Rh, 1);
                        break;
                }
                return s;
            }
        }
    }
}
