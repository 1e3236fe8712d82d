// Stand-in for the Crestron processor that loads the driver: it does the host's part (data store,
// creation args, configuration, showing property changes and events, running commands) and no more.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.SimplSharp.CrestronDataStore;
using EvvoNia.Shelly.CrestronDriver;

namespace CrestronHost
{
    /// <summary>Console host: [--store PATH] [id=value ...], then list | config | cmd | set | quit.</summary>
    public static class Program
    {
        private const string Usage = "commands: list | config <item> <value> | cmd <controllerId> <commandId> [name=value ...] | set <controllerId> <property> <value> | quit";
        private static readonly object Output = new object();

        public static int Main(string[] args)
        {
            string store = Path.Combine(Directory.GetCurrentDirectory(), "crestron-host-store.json");
            var config = new Dictionary<string, DriverEntityValue>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--store" && i + 1 < args.Length) store = args[++i];
                else if (!AddPair(config, args[i]))
                {
                    Console.Error.WriteLine("usage: CrestronHost [--store PATH] [id=value ...]");
                    return 2;
                }
            }
            CrestronDataStoreStatic.StorePath = store;

            // The processor fields, instance id and project name are fixed values in this host,
            // and the data directory is the host's own folder, whereas a real processor hands the
            // driver its actual identity, program and storage location.
            var creation = new DriverControllerCreationArgs
            {
                InstanceId = "shelly",
                DataDirectory = AppContext.BaseDirectory,
                ProcessorMac = "00.10.7f.00.00.01",
                ProcessorFirmware = "2.8001.00010",
                ProcessorModel = "CP4-R",
                ProjectName = "EvvoNia demo",
            };
            DriverController driver = new ShellyEntryPoint().CreateDriverControllerInstance(creation);
            driver.PropertyChanged += (id, property, value) => Print(id + " " + property + " = " + Show(value));
            driver.EventRaised += (id, evt) => Print(id + " event " + evt);
            if (config.Count > 0) driver.ApplyConfiguration(config);

            Print(Usage);
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                try { Execute(driver, line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)); }
                catch (Exception e) { Print("error: " + e.Message); }
            }
            driver.Dispose();
            return 0;
        }

        private static void Execute(DriverController driver, string[] w)
        {
            if (w.Length == 0) return;
            if (w[0] == "list" && w.Length == 1)
            {
                foreach (string id in driver.ControllerIds)
                {
                    Print(id);
                    foreach (string property in driver.GetPropertyIds(id))
                    {
                        DriverEntityValue? value = driver.GetPropertyValue(id, property);
                        Print("  " + property + " = " + (value.HasValue ? Show(value.Value) : "-"));
                    }
                }
            }
            else if (w[0] == "config" && w.Length >= 2)
            {
                // The value is the rest of the line (e.g. several addresses); none gives "".
                driver.ApplyConfiguration(new Dictionary<string, DriverEntityValue> { [w[1]] = Typed(string.Join(" ", w.Skip(2))) });
            }
            else if (w[0] == "cmd" && w.Length >= 3)
            {
                var arguments = new Dictionary<string, DriverEntityValue>();
                foreach (string pair in w.Skip(3))
                {
                    if (!AddPair(arguments, pair)) throw new ArgumentException("expected name=value, got '" + pair + "'");
                }
                Report(driver.ExecuteCommand(w[1], w[2], arguments));
            }
            else if (w[0] == "set" && w.Length == 4)
            {
                // As the UI does it: extension:setPropertyValue runs command set<Property>.
                Report(driver.ExecuteCommand(w[1], "extension:setPropertyValue", new Dictionary<string, DriverEntityValue>
                {
                    ["propertyId"] = new DriverEntityValue(w[2]),
                    ["value"] = Typed(w[3]),
                }));
            }
            else Print(Usage);
        }

        private static bool AddPair(IDictionary<string, DriverEntityValue> values, string pair)
        {
            int eq = pair.IndexOf('=');
            if (eq <= 0) return false;
            values[pair.Substring(0, eq)] = Typed(pair.Substring(eq + 1));
            return true;
        }

        /// <summary>true/false -> bool, a number -> double, else the string.</summary>
        private static DriverEntityValue Typed(string text)
        {
            bool flag;
            double number;
            if (bool.TryParse(text, out flag)) return new DriverEntityValue(flag);
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return new DriverEntityValue(number);
            return new DriverEntityValue(text);
        }

        private static void Report(DriverEntityCommandResult result)
        {
            if (result != null && result.IsError) Print("error: " + result.Message);
        }

        /// <summary>One short line: numbers invariant, bools lower case, long texts cut, arrays by count and names.</summary>
        private static string Show(DriverEntityValue value)
        {
            object o = value.GetValue<object>();
            if (o == null) return "null";
            if (o is bool) return (bool)o ? "true" : "false";
            if (o is double) return ((double)o).ToString("0.##", CultureInfo.InvariantCulture);
            if (o is string)
            {
                string text = ((string)o).Replace("\r", " ").Replace("\n", " ");
                return text.Length > 80 ? text.Substring(0, 77) + "..." : text;
            }
            if (o is IEnumerable)
            {
                List<string> items = ((IEnumerable)o).Cast<object>()
                    .Select(x => x is PlatformManagedDevice ? ((PlatformManagedDevice)x).Name : Convert.ToString(x, CultureInfo.InvariantCulture)).ToList();
                return "[" + items.Count + "]" + (items.Count > 0 ? " " + string.Join(", ", items) : string.Empty);
            }
            return Convert.ToString(o, CultureInfo.InvariantCulture);
        }

        private static void Print(string line)
        {
            lock (Output) Console.WriteLine(line);
        }
    }
}
