/*
 * Builds the driver's top entity and wires the rest together: a settings store kept in the
 * Crestron data store or in memory, the license client, and the device controller. The
 * controller's events become property notifications and tile updates here. Host configuration
 * flows through ApplyConfiguration into the controller and the license. Every DevicesChanged
 * rebuilds the wanted set of tiles, one per known device and one per output or cover, compares it
 * with _children and saves the device list. _children is guarded by its own lock, and calls into
 * tiles run on copies taken under it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using EvvoNia.Crestron.Licensing;
using EvvoNia.Shelly.Core;

namespace EvvoNia.Shelly.CrestronDriver
{
    /// <summary>
    /// The platform entity and the start of the driver: creates the store, the license and the
    /// device controller, applies the configuration and keeps one child tile per device, output
    /// and cover.
    /// </summary>
    internal sealed class ShellyPlatformDriver : ReflectedAttributeDriverEntity, ILicenseHost
    {
        /// <summary>Capability that the product's license (or the trial) grants.</summary>
        internal const string Capability = "shelly";
        internal const string DefaultLicenseUrl = "https://licencas.evvonia.example/api/";

        private static readonly KeyValuePair<string, string>[] Languages =
        {
            new KeyValuePair<string, string>("pt", "Português"),
            new KeyValuePair<string, string>("en", "English"),
        };

        private readonly DriverControllerCreationArgs _args;
        private readonly DriverImplementationResources _resources;
        private readonly SettingsStore _settings;
        private readonly EvvoNiaLicense _license;
        /// <summary>Child tiles by controller id, in the order they were added.</summary>
        private readonly Dictionary<string, ShellyChildEntity> _children = new Dictionary<string, ShellyChildEntity>(StringComparer.Ordinal);

        public ShellyPlatformDriver(DriverControllerCreationArgs args, DriverImplementationResources resources)
            : base(args.InstanceId)
        {
            _args = args;
            _resources = resources;
            Strings = Strings.Portuguese;
            // The same store backs both the settings and the license, so both persist to one
            // place.
            ILicenseStore store = CrestronDataStoreLicenseStore.TryCreate(LogInfo) ?? new MemoryLicenseStore();
            _settings = new SettingsStore(store, args.InstanceId, LogError);
            // The license server base can be replaced through the environment variable read here.
            // The locale starts as "pt" because Strings was set to Portuguese just above.
            _license = new EvvoNiaLicense(new LicenseConfig
            {
                BaseUrl = Environment.GetEnvironmentVariable("EVVONIA_LICENSE_URL") ?? DefaultLicenseUrl,
                CheckScript = "verificar.php",
                ActivateScript = "ativar.php",
                ReportScript = "relatorio.php",
                DriverVersion = resources.Manifest.Version,
                DriverClass = "shelly",
                DriverName = resources.Manifest.DriverName,
                PersistKey = "EvvoNiaShelly",
                TrialHoursDefault = 168,
                Locale = Strings.Language,
                Products = { { "shelly-crestron", new LicenseProduct { ProductKey = "SHELLY", Capabilities = new[] { Capability } } } },
            }, this, LogInfo, store);
            // The handler is attached after construction, so a status raised inside the license's
            // constructor never reaches OnLicenseStatus.
            _license.StatusChanged += OnLicenseStatus;

            // CommandsAllowed is a delegate, so the license is checked each time a command is
            // tried, not once here.
            Controller = new ShellyController(new HttpClientShellyHttp(), new WebSocketShellySocketFactory(), LogInfo)
            {
                CommandsAllowed = () => IsLicensed
            };
            // Load runs before the handlers below are attached, so anything Load raises reaches no
            // handler. Tiles for the loaded devices only appear when DevicesChanged is next
            // raised, since only OnDevicesChanged fills _children.
            Controller.Load(_settings.LoadDevices());
            Controller.DevicesChanged += OnDevicesChanged;
            Controller.StatusChanged += OnStatusChanged;
            // Input events go only to the device tile, found by MAC. The ?. operator drops events
            // for a device that has no tile yet.
            Controller.InputEvent += (device, e) => DeviceChild(device)?.OnInputEvent(device, e);
            Controller.ConnectionChanged += OnConnectionChanged;
            ConfigurationController = new DriverConfigurationController(ApplyConfiguration);

            // The getters are lambdas, so each read shows the current license text, license state
            // and language.
            AddProperty(this, "licenseText", DynamicDefinitions.Text(e => _license.Text));
            AddProperty(this, "licenseValid", DynamicDefinitions.Flag(e => IsLicensed));
            AddProperty(this, "language", DynamicDefinitions.Selector("Language", Languages, e => Strings.Language));
            AddCommand(this, "setLanguage", DynamicDefinitions.Setter("setLanguage", SetLanguage));
            AddCommand(this, "extension:setPropertyValue", new ExtensionSetPropertyValueExecutor(GetCommand, resources.Logger));
            AddCommand(this, "chooseLanguage", DynamicDefinitions.ChoiceCommand("chooseLanguage", "Language", "Language", Languages, SetLanguage));
            AddCommand(this, "refresh", DynamicDefinitions.Command("refresh", "Refresh", true, () => Controller.Refresh()));
            AddCommand(this, "checkLicense", DynamicDefinitions.Command("checkLicense", "Check License", true, () => _license.CheckNow()));
        }

        public DriverConfigurationController ConfigurationController { get; }

        public ShellyController Controller { get; }

        public Strings Strings { get; private set; }

        public bool IsLicensed => _license.HasCapability(Capability);

        /// <summary>One entry per child tile, as the host lists the platform's devices.</summary>
        [EntityProperty(Id = "managedDevices")]
        public PlatformManagedDevice[] ManagedDevices { get; private set; } = new PlatformManagedDevice[0];

        /// <summary>
        /// These pass the processor's identity from the creation args to the license.
        /// </summary>
        string ILicenseHost.InstanceId => _args.InstanceId;
        string ILicenseHost.Mac => _args.ProcessorMac;
        string ILicenseHost.SystemVersion => _args.ProcessorFirmware;
        string ILicenseHost.SystemType => _args.ProcessorModel;
        string ILicenseHost.ProjectName => _args.ProjectName;

        public void LogInfo(string message) => _resources.Logger.Info(message);

        public void LogError(string message) => _resources.Logger.Error(message);

        /// <summary>Tile name of an output or cover: its own name, else device name, kind and number.</summary>
        public string ChildName(ShellyDevice device, ComponentKind kind, int id)
        {
            ShellyComponent c = device.Find(kind, id);
            if (c != null && c.Name.Length > 0) return c.Name;
            // A name that is set always wins. Otherwise ids count from 0 but are shown from 1, so
            // output 0 of device "Kitchen" appears as "Kitchen", the kind's RPC namespace, then
            // "1".
            return device.DisplayName + " " + ShellyParser.RpcNamespace(kind) + " " + (id + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only keys present in values are applied, so a partial configuration leaves the other
        /// settings as they were. The host list is applied last.
        /// </summary>
        private void ApplyConfiguration(IReadOnlyDictionary<string, DriverEntityValue> values)
        {
            DriverEntityValue v;
            if (values.TryGetValue("password", out v)) Controller.Password = ConfigValues.ReadString(v) ?? string.Empty;
            // A poll interval under one second is raised to one, so 0 gives 1 second.
            if (values.TryGetValue("pollSeconds", out v)) Controller.PollInterval = TimeSpan.FromSeconds(Math.Max(1, ConfigValues.ReadInt(v, 5)));
            if (values.TryGetValue("language", out v)) SetLanguage(ConfigValues.ReadString(v));
            if (values.TryGetValue("licenseKey", out v)) _license.SetLicenseKey(ConfigValues.ReadString(v) ?? string.Empty);
            // Addresses: "host" or "host:port", separated by commas, semicolons or white space.
            if (values.TryGetValue("ips", out v))
                Controller.SetHosts((ConfigValues.ReadString(v) ?? string.Empty).Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }

        private void SetLanguage(string language)
        {
            // Any value except exactly "en", including null, selects Portuguese, and the license
            // then takes the matching locale.
            Strings = Strings.For(language);
            _license.SetLocale(Strings.Language);
            NotifyPropertyChanged("language", new DriverEntityValue(Strings.Language));
            // Children() returns a copy, so tiles refresh outside the _children lock.
            foreach (ShellyChildEntity child in Children()) child.Refresh();
        }

        private void OnLicenseStatus(LicenseStatus status)
        {
            NotifyPropertyChanged("licenseText", new DriverEntityValue(status.Text));
            // This is computed from the status passed in, not from IsLicensed: the status must be
            // valid and list the shelly capability.
            NotifyPropertyChanged("licenseValid", new DriverEntityValue(status.IsValid && status.Capabilities.Contains(Capability)));
        }

        private void OnDevicesChanged()
        {
            lock (_children)
            {
                // The wanted tiles: the device, each output and each cover of every known device.
                Dictionary<string, Func<ShellyChildEntity>> wanted = new Dictionary<string, Func<ShellyChildEntity>>(StringComparer.Ordinal);
                List<PlatformManagedDevice> managed = new List<PlatformManagedDevice>();
                // Only devices marked Known get tiles, and the others stay out of both the tile
                // set and ManagedDevices.
                foreach (ShellyDevice device in Controller.Devices.Where(x => x.Known))
                {
                    // The map holds factories instead of tiles, so a tile is only constructed when
                    // its id is new. Each foreach iteration has its own device and c variable, so
                    // every lambda keeps the right ones.
                    wanted[device.Mac] = () => new ShellyDeviceEntity(device.Mac, device, this, _resources, _args.DataDirectory);
                    managed.Add(new PlatformManagedDevice(DeviceUxCategory.Other, device.DisplayName, "Shelly", device.Model, device.Mac));
                    foreach (ShellyComponent c in device.Components.Where(x => x.IsOutput || x.Kind == ComponentKind.Cover))
                    {
                        bool cover = c.Kind == ComponentKind.Cover;
                        // Component tiles are keyed by MAC and component key with colons turned
                        // into underscores. For example, MAC "A8032ABE54DC" and key "switch:0"
                        // give "A8032ABE54DC_switch_0", while the managed list uses
                        // "A8032ABE54DC/switch:0".
                        string id = ChildId(device.Mac, c.Key);
                        wanted[id] = () => cover
                            ? new ShellyCoverEntity(id, device.Mac, c, this, _resources, _args.DataDirectory)
                            : new ShellyLightEntity(id, device.Mac, c, this, _resources, _args.DataDirectory);
                        managed.Add(new PlatformManagedDevice(cover ? DeviceUxCategory.Shade : DeviceUxCategory.Light,
                            ChildName(device, c.Kind, c.Id), "Shelly", device.Model, device.Mac + "/" + c.Key));
                    }
                }
                // ToList copies the stale ids first, because _children changes inside the loop.
                // Each stale tile is taken out of the map, stopped, removed from the host's
                // children and then disposed, in that order.
                foreach (string id in _children.Keys.Where(k => !wanted.ContainsKey(k)).ToList())
                {
                    ShellyChildEntity gone = _children[id];
                    _children.Remove(id);
                    gone.Stop();
                    _args.Children.Remove(id);
                    gone.Dispose();
                }
                foreach (KeyValuePair<string, Func<ShellyChildEntity>> kv in wanted)
                {
                    ShellyChildEntity child;
                    if (_children.TryGetValue(kv.Key, out child))
                    {
                        // A known tile follows renames and new inputs.
                        ShellyDevice device = Controller.FindByMac(child.Mac);
                        if (device != null) child.ApplyDevice(device);
                        continue;
                    }
                    child = kv.Value();
                    _children[kv.Key] = child;
                    _args.Children.Add(child);
                    // The tile is started only after it is in _children and in the host's
                    // children, so lookups through Child can already find it.
                    child.Start();
                }
                // Controller.Devices is passed unfiltered, so unknown devices are saved too, on
                // every change.
                _settings.SaveDevices(Controller.Devices);
                ManagedDevices = managed.ToArray();
                NotifyPropertyChanged("managedDevices", new DriverEntityValue(ManagedDevices));
            }
        }

        /// <summary>
        /// The device tile sees every changed key, and each key also goes to the matching output or
        /// cover tile if one exists, such as the tile for "cover:0".
        /// </summary>
        private void OnStatusChanged(ShellyDevice device, IReadOnlyList<string> keys)
        {
            DeviceChild(device)?.OnStatus(device, keys);
            foreach (string key in keys) Child(ChildId(device.Mac, key))?.ApplyStatus();
        }

        private void OnConnectionChanged(ShellyDevice device)
        {
            // Every tile with that MAC, including the device tile, updates its online flag before
            // the device tile applies its status.
            foreach (ShellyChildEntity child in Children().Where(c => c.Mac == device.Mac)) child.UpdateOnline();
            DeviceChild(device)?.ApplyStatus();
        }

        private static string ChildId(string mac, string key) => mac + "_" + key.Replace(':', '_');

        private ShellyChildEntity Child(string id)
        {
            ShellyChildEntity child;
            // An unknown id gives null, and the callers use ?. so that events for a component
            // without a tile are dropped.
            lock (_children) return _children.TryGetValue(id, out child) ? child : null;
        }

        private ShellyDeviceEntity DeviceChild(ShellyDevice device) => Child(device.Mac) as ShellyDeviceEntity;

        private List<ShellyChildEntity> Children()
        {
            // The copy is made under the lock, so callers can walk it while OnDevicesChanged
            // changes _children.
            lock (_children) return _children.Values.ToList();
        }

        public override void Dispose()
        {
            // The controller and license are disposed before the tiles that their events update.
            Controller.Dispose();
            _license.Dispose();
            foreach (ShellyChildEntity child in Children()) child.Dispose();
            base.Dispose();
        }
    }
}
