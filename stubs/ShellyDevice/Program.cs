// Stand-in for a Shelly Gen2 device: command line and console (stdin) of the device stand-in.
using System;
using System.Globalization;
using System.Threading;

namespace ShellyStandIn
{
    /// <summary>Runs one device: --port N --app NAME --name TEXT --components LIST [--password P] [--no-websocket].</summary>
    public static class Program
    {
        private const string Usage = "commands: press N single_push|double_push|long_push|btn_down|btn_up | input N on|off | switch N on|off | temp C | hum RH";

        public static int Main(string[] args)
        {
            int port = 18081;
            string app = "Pro2", name = string.Empty, components = "switch:0", password = null;
            bool webSocket = true;
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "--port": port = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
                        case "--app": app = args[++i]; break;
                        case "--name": name = args[++i]; break;
                        case "--components": components = args[++i]; break;
                        case "--password": password = args[++i]; break;
                        case "--no-websocket": webSocket = false; break;
                        default: throw new ArgumentException("unknown option " + args[i]);
                    }
                }
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
            {
                Console.Error.WriteLine(e.Message + "\nusage: ShellyDevice --port N --app NAME --name TEXT --components LIST [--password P] [--no-websocket]");
                return 2;
            }

            using (ShellyDeviceServer device = new ShellyDeviceServer(port, app, name, components, password, webSocket))
            {
                device.Start();
                string line;
                while ((line = Console.ReadLine()) != null) Execute(device, line);
                // stdin closed: keep serving until the process is killed.
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        /// <summary>
        /// Console commands here imitate what a real device gets from its wired inputs, relays and
        /// sensors; a real Shelly device has no stdin console.
        /// </summary>
        private static void Execute(ShellyDeviceServer device, string line)
        {
            string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return;
            try
            {
                string arg = w.Length == 3 ? w[2] : null;
                bool? on = arg == "on" ? true : arg == "off" ? false : (bool?)null;
                if (w[0] == "press" && arg != null && Array.IndexOf(new[] { "single_push", "double_push", "long_push", "btn_down", "btn_up" }, arg) >= 0)
                    device.Press(Int(w[1]), arg);
                else if (w[0] == "input" && on != null) device.SetInput(Int(w[1]), on.Value);
                else if (w[0] == "switch" && on != null) device.SetSwitch(Int(w[1]), on.Value);
                else if (w[0] == "temp" && w.Length == 2) device.SetTemperature(double.Parse(w[1], CultureInfo.InvariantCulture));
                else if (w[0] == "hum" && w.Length == 2) device.SetHumidity(double.Parse(w[1], CultureInfo.InvariantCulture));
                else { Console.WriteLine(Usage); return; }
                Console.WriteLine("ok");
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidOperationException)
            {
                Console.WriteLine("error: " + e.Message);
            }
        }

        private static int Int(string text)
        {
            return int.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
