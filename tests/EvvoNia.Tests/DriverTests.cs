/*
 * Runs the driver end to end, the way its host loads it. Each test starts ShellyDeviceServer
 * instances on free loopback ports and creates the driver through ShellyEntryPoint. It applies a
 * configuration listing the device addresses, then polls driver properties until tiles appear and
 * reflect device state. The constructor redirects the data store into a fresh temp directory.
 * Dispose releases owned objects in reverse creation order, then deletes that directory. Driver
 * events are collected as "id event" strings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.SimplSharp.CrestronDataStore;
using EvvoNia.Crestron.Licensing;
using EvvoNia.Shelly.Core;
using EvvoNia.Shelly.CrestronDriver;
using ShellyStandIn;
using Xunit;

namespace EvvoNia.Tests
{
    /// <summary>The driver as the host loads it, against device stand-ins on 127.0.0.1.</summary>
    public sealed class DriverTests : IDisposable
    {
        /// <summary>
        /// A new directory per test instance, so stored settings never leak between tests. Within
        /// one test, two drivers share the store.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("evvonia").FullName;
        private readonly List<IDisposable> _owned = new List<IDisposable>();
        private readonly ConcurrentQueue<string> _events = new ConcurrentQueue<string>();

        public DriverTests()
        {
            // Nothing leaves the machine: the license server address is a closed local port.
            Environment.SetEnvironmentVariable("EVVONIA_LICENSE_URL", "http://127.0.0.1:9/");
            CrestronDataStoreStatic.StorePath = Path.Combine(_dir, "store.json");
        }

        public void Dispose()
        {
            // Drivers are usually created after their devices, so reversing the list stops each
            // driver before the servers it polls.
            foreach (IDisposable d in Enumerable.Reverse(_owned)) d.Dispose();
            Directory.Delete(_dir, true);
        }

        private ShellyDeviceServer Device(string name, string components, out string host)
        {
            // Binding to port 0 lets the system choose a free port. The listener is stopped so the
            // device server can bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // A short travel time keeps cover moves within the wait timeouts.
            ShellyDeviceServer device = new ShellyDeviceServer(port, "Pro2", name, components) { CoverTravelTime = TimeSpan.FromMilliseconds(500) };
            device.Start();
            _owned.Add(device);
            // The driver is given host:port addresses, so each test device needs its own port.
            host = "127.0.0.1:" + port;
            return device;
        }

        private DriverController Driver(string ips)
        {
            DriverControllerCreationArgs args = new DriverControllerCreationArgs
            {
                InstanceId = "proc-1", DataDirectory = AppContext.BaseDirectory, ProcessorMac = "00107f000001",
                ProcessorFirmware = "3.0", ProcessorModel = "MC4", ProjectName = "Casa"
            };
            DriverController driver = new ShellyEntryPoint().CreateDriverControllerInstance(args);
            _owned.Add(driver);
            driver.EventRaised += (id, e) => _events.Enqueue(id + " " + e);
            // An empty license key leaves the driver on trial. A one-second poll keeps state
            // changes quick to observe.
            driver.ApplyConfiguration(new Dictionary<string, DriverEntityValue>
            {
                { "licenseKey", new DriverEntityValue(string.Empty) },
                { "pollSeconds", new DriverEntityValue(1.0) },
                { "ips", new DriverEntityValue(ips) }
            });
            return driver;
        }

        private static object Prop(DriverController driver, string id, string property)
        {
            DriverEntityValue? v = driver.GetPropertyValue(id, property);
            // Absent properties come back as null instead of throwing.
            return v.HasValue ? v.Value.GetValue<object>() : null;
        }

        /// <summary>The tile whose label is given.</summary>
        private static string Tile(DriverController driver, string label)
        {
            string id = null;
            // The assignment inside the lambda keeps the matching id when the wait ends.
            CoreTests.WaitUntil(() => (id = driver.ControllerIds.FirstOrDefault(c => label.Equals(Prop(driver, c, "deviceLabel")))) != null);
            return id;
        }

        private static void Run(DriverController driver, string id, string command, object value = null)
        {
            Dictionary<string, DriverEntityValue> args = new Dictionary<string, DriverEntityValue>();
            // A double uses the double constructor explicitly, other values use the object
            // overload, and a null value sends no "value" argument.
            if (value is double) args["value"] = new DriverEntityValue((double)value);
            else if (value != null) args["value"] = new DriverEntityValue(value);
            // This only checks that the command was accepted. The device side is checked
            // separately.
            Assert.False(driver.ExecuteCommand(id, command, args).IsError);
        }

        [Fact]
        public void Tiles_FollowTheConfiguredAddresses()
        {
            string a, b;
            Device("Sala", "switch:0,light:0,input:0=button", out a);
            Device("Quarto", "cover:0", out b);
            DriverController driver = Driver(a + ", " + b);
            string sala = Tile(driver, "Sala");
            Tile(driver, "Sala Switch 1");
            string cover = Tile(driver, "Quarto Cover 1");
            // Six ids: the processor, two device tiles, the switch, the light and the cover.
            // Inputs get no tile of their own. The managed device list has five entries, all but
            // the processor.
            CoreTests.WaitUntil(() => driver.ControllerIds.Count == 6);
            CoreTests.WaitUntil(() => "Online".Equals(Prop(driver, sala, "tileStatus")) && true.Equals(Prop(driver, cover, "onlineIndicator:isOnline")));
            Assert.Equal(5, ((PlatformManagedDevice[])Prop(driver, "proc-1", "managedDevices")).Length);

            // A configuration holding only "ips" keeps the other settings. Removing an address
            // drops its tiles at once, leaving the processor, Sala and its two components.
            driver.ApplyConfiguration(new Dictionary<string, DriverEntityValue> { { "ips", new DriverEntityValue(a) } });
            Assert.Equal(4, driver.ControllerIds.Count);
            Assert.DoesNotContain(cover, driver.ControllerIds);
        }

        [Fact]
        public void Commands_ReachTheDeviceAndTilesFollow()
        {
            string a, b;
            ShellyDeviceServer dimmer = Device("Sala", "light:0", out a);
            ShellyDeviceServer shade = Device("Quarto", "cover:0", out b);
            DriverController driver = Driver(a + ";" + b);
            string light = Tile(driver, "Sala Light 1");
            string cover = Tile(driver, "Quarto Cover 1");
            CoreTests.WaitUntil(() => true.Equals(Prop(driver, light, "onlineIndicator:isOnline")) && true.Equals(Prop(driver, cover, "onlineIndicator:isOnline")));

            Run(driver, light, "turnOn");
            CoreTests.WaitUntil(() => dimmer.Output("light:0") == true && true.Equals(Prop(driver, light, "isOn")));
            // The UI's way in: set a property value.
            driver.ExecuteCommand(light, "extension:setPropertyValue", new Dictionary<string, DriverEntityValue>
                { { "propertyId", new DriverEntityValue("level") }, { "value", new DriverEntityValue(30.0) } });
            CoreTests.WaitUntil(() => dimmer.Brightness("light:0") == 30 && 30.0.Equals(Prop(driver, light, "level")));

            // Slider steps collapse into one move after the debounce.
            foreach (double step in new[] { 10.0, 20.0, 40.0 }) Run(driver, cover, "setPosition", step);
            CoreTests.WaitUntil(() => shade.Position(0) == 40 && 40.0.Equals(Prop(driver, cover, "position")));
            Assert.Single(shade.Calls, c => c == "Cover.GoToPosition");
        }

        [Fact]
        public void InputEvents_RaiseTheDeviceTileEvents()
        {
            string a;
            ShellyDeviceServer device = Device("Sala", "switch:0,input:0=button,input:1=switch", out a);
            DriverController driver = Driver(a);
            string sala = Tile(driver, "Sala");
            // Waits until the status mentions WebSocket, so input events arrive by push rather
            // than by polling.
            CoreTests.WaitUntil(() => Prop(driver, sala, "deviceStatus").ToString().Contains("WebSocket"));
            // A single push on input 0 becomes input1Click, and closing switch-type input 1
            // becomes input2Closed, so event names use 1-based numbers.
            device.Press(0, "single_push");
            device.SetInput(1, true);
            CoreTests.WaitUntil(() => _events.Contains(sala + " input1Click") && _events.Contains(sala + " input2Closed"));
        }

        [Fact]
        public void ExpiredTrial_BlocksCommandsButNotState()
        {
            // The license library's trial keys: "ZDL" + the first 4 bytes of SHA-1(PersistKey).
            string prefix = "ZDL" + Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes("EvvoNiaShelly")), 0, 4).ToLowerInvariant() + "_";
            // The store must be initialised before writing. Trial off with zero hours leaves the
            // license invalid.
            Assert.Equal(CDS_ERROR.CDS_SUCCESS, CrestronDataStoreStatic.InitCrestronDataStore());
            CrestronDataStoreStatic.SetLocalStringValue(prefix + "TrialEnabled", "false");
            CrestronDataStoreStatic.SetLocalStringValue(prefix + "TrialHours", "0");
            string a;
            ShellyDeviceServer device = Device("Sala", "switch:0", out a);
            DriverController driver = Driver(a);
            string relay = Tile(driver, "Sala Switch 1");
            CoreTests.WaitUntil(() => true.Equals(Prop(driver, relay, "onlineIndicator:isOnline")));
            Assert.False((bool)Prop(driver, "proc-1", "licenseValid"));

            // The command is accepted but never sent as Switch.Set. A change made on the device
            // itself still reaches the tile, so state keeps flowing.
            Run(driver, relay, "turnOn");
            device.SetSwitch(0, true);
            CoreTests.WaitUntil(() => true.Equals(Prop(driver, relay, "isOn")));
            Assert.DoesNotContain("Switch.Set", device.Calls);
        }

        [Fact]
        public void SavedDevices_ShowBeforeTheyAnswer()
        {
            string a;
            ShellyDeviceServer device = Device("Sala", "switch:0", out a);
            DriverController first = Driver(a);
            Tile(first, "Sala Switch 1");
            // The store keeps the saved device after both the driver and its server are gone.
            first.Dispose();
            device.Dispose();

            DriverController second = Driver(a);
            // Read without waiting: the processor, device and switch tiles come from the saved
            // list while the device is unreachable.
            Assert.Equal(3, second.ControllerIds.Count);
            Assert.Equal(false, Prop(second, Tile(second, "Sala Switch 1"), "onlineIndicator:isOnline"));

            // Back with an input it did not have: the device tile announces its new events.
            string sala = Tile(second, "Sala");
            ConcurrentQueue<string> changed = new ConcurrentQueue<string>();
            second.DefinitionChanged += changed.Enqueue;
            // Same port and name, but with a new input. The refresh command makes the driver
            // re-read the device, which raises DefinitionChanged for the device tile.
            ShellyDeviceServer back = new ShellyDeviceServer(int.Parse(a.Split(':')[1]), "Pro2", "Sala", "switch:0,input:0=button");
            _owned.Add(back);
            back.Start();
            Run(second, "proc-1", "refresh");
            CoreTests.WaitUntil(() => changed.Contains(sala));
        }

        [Fact]
        public void Language_ChangesLabelsAndTexts()
        {
            string a;
            Device("Sala", "switch:0", out a);
            DriverController driver = Driver(a);
            string relay = Tile(driver, "Sala Switch 1");
            // Labels and status start in Portuguese by default.
            CoreTests.WaitUntil(() => "Desligado".Equals(Prop(driver, relay, "tileStatus")));
            Assert.Equal("Ligar", Prop(driver, relay, "labelOn"));
            // The UI sets the language property, which runs setLanguage.
            driver.ExecuteCommand("proc-1", "extension:setPropertyValue", new Dictionary<string, DriverEntityValue>
                { { "propertyId", new DriverEntityValue("language") }, { "value", new DriverEntityValue("en") } });
            // The language change takes effect synchronously, so no wait is needed.
            Assert.Equal("en", Prop(driver, "proc-1", "language"));
            Assert.Equal("On", Prop(driver, relay, "labelOn"));
            Assert.Equal("Off", Prop(driver, relay, "tileStatus"));
            Assert.StartsWith("Trial", (string)Prop(driver, "proc-1", "licenseText"));
        }
    
        [Fact]
        public void SettingsStore_SplitsLongListsUnderShortKeys()
        {
            Assert.Equal(CDS_ERROR.CDS_SUCCESS, CrestronDataStoreStatic.InitCrestronDataStore());
            // Stores built with the same instance id read the same saved devices. A store with
            // another id and a memory license store finds none.
            SettingsStore settings = new SettingsStore(CrestronDataStoreLicenseStore.TryCreate(null), "an instance id", null);
            // Thirty devices make a long list. It must read back through a fresh store with the
            // same signatures in the same order.
            List<ShellyDevice> devices = Enumerable.Range(0, 30).Select(i => new ShellyDevice("10.0.0." + i) { Mac = "aabbcc0000" + i.ToString("x2"), Name = "Device " + i }).ToList();
            settings.SaveDevices(devices);
            Assert.Equal(devices.Select(d => d.Signature), new SettingsStore(CrestronDataStoreLicenseStore.TryCreate(null), "an instance id", null).LoadDevices().Select(d => d.Signature));
            Assert.Empty(new SettingsStore(new MemoryLicenseStore(), "other", null).LoadDevices());
        }

        [Theory]
        [InlineData(2.5, 2)]
        [InlineData("7", 7)]
        [InlineData("x", 5)]
        [InlineData(true, 5)]
        public void ConfigValues_ReadInt(object value, int expected)
        {
            // 2.5 becomes 2 and "7" parses to 7. Text that is not a number, and booleans, fall
            // back to the default 5.
            Assert.Equal(expected, ConfigValues.ReadInt(new DriverEntityValue(value), 5));
        }
    }
}
