/*
 * Entity for the device as a whole: always reported online, it publishes status, info, input and
 * sensor text, offers reboot, and exposes each non-analog input as dynamically defined events.
 * UpdateEvents rebuilds those event definitions whenever the set of input ids and types changes.
 * OnStatus raises Closed/Open when a non-button input's level changes, and OnInputEvent maps
 * button event names to Click, DoubleClick, Hold, Pressed and Released events; both finish with
 * ReadState, which recomputes all texts. Raise does nothing before Start because Suppress is still
 * true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using EvvoNia.Shelly.Core;

namespace EvvoNia.Shelly.CrestronDriver
{
    /// <summary>The device itself: inputs as EVENTs, status and operations. Always "online".</summary>
    internal sealed class ShellyDeviceEntity : ShellyChildEntity
    {
        /// <summary>
        /// Event instances keyed by ids such as "input1Click"; rebuilt by UpdateEvents.
        /// </summary>
        private readonly Dictionary<string, ManuallyRaisedEventInstance> _events = new Dictionary<string, ManuallyRaisedEventInstance>(StringComparer.Ordinal);
        /// <summary>
        /// Last known level per input id; null means the level is not known.
        /// </summary>
        private readonly Dictionary<int, bool?> _inputStates = new Dictionary<int, bool?>();
        /// <summary>
        /// Last button event name per input id, shown in the inputs text.
        /// </summary>
        private readonly Dictionary<int, string> _lastEvents = new Dictionary<int, string>();
        /// <summary>
        /// A device with no eligible inputs yields an empty key and adds nothing.
        /// </summary>
        private string _definitionsKey = string.Empty;

        private string _deviceStatus = string.Empty;
        private string _deviceInfo = string.Empty;
        private string _inputsText = string.Empty;

        public ShellyDeviceEntity(string controllerId, ShellyDevice device, ShellyPlatformDriver platform,
            DriverImplementationResources resources, string dataDir)
            : base(controllerId, device.Mac, "device", platform, resources, dataDir)
        {
            // Started is false here, so the definitions are built without a definition-changed
            // notification.
            UpdateEvents(device);
            // Seeding the levels means the first status after Start is compared against these
            // values rather than ignored.
            foreach (var c in device.Components.Where(x => x.Kind == ComponentKind.Input))
            {
                _inputStates[c.Id] = c.InputState;
            }
            ReadState(device);
        }

        protected override bool AlwaysOnline => true;

        #region Properties (strings; no custom visuals — uiDefinition)

        [EntityProperty(Id = "deviceStatus", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string DeviceStatus
        {
            get => _deviceStatus;
            private set => Set("deviceStatus", value, ref _deviceStatus);
        }

        [EntityProperty(Id = "deviceInfo", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string DeviceInfo
        {
            get => _deviceInfo;
            private set => Set("deviceInfo", value, ref _deviceInfo);
        }

        [EntityProperty(Id = "inputsText", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string InputsText
        {
            get => _inputsText;
            private set => Set("inputsText", value, ref _inputsText);
        }

        private string _sensorsText = string.Empty;
        private string _actionStatus = string.Empty;
        private bool _hasInputs;
        private bool _hasSensors;

        [EntityProperty(Id = "actionStatus", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ActionStatus
        {
            get => _actionStatus;
            private set => Set("actionStatus", value, ref _actionStatus);
        }

        [EntityProperty(Id = "hasInputs", Type = DriverEntityValueType.Boolean)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool HasInputs
        {
            get => _hasInputs;
            private set => Set("hasInputs", value, ref _hasInputs);
        }

        [EntityProperty(Id = "hasSensors", Type = DriverEntityValueType.Boolean)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool HasSensors
        {
            get => _hasSensors;
            private set => Set("hasSensors", value, ref _hasSensors);
        }

        [EntityProperty(Id = "sensorsText", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string SensorsText
        {
            get => _sensorsText;
            private set => Set("sensorsText", value, ref _sensorsText);
        }

        #endregion

        #region Comandos

        [EntityCommand(Id = "reboot", FriendlyName = "Reboot")]
        [EntityCommandMetadata(Programmable = true)]
        public void Reboot()
        {
            if (Blocked())
            {
                // Unlike the cover commands, a blocked reboot does not republish state.
                return;
            }
            // Stays until ReadState sees the device offline and clears it.
            ActionStatus = S.Rebooting;
            Run(Controller.Reboot(Mac));
        }

        #endregion

        #region ShellyChildEntity

        public override void ApplyStatus()
        {
            var device = Device;
            if (device != null)
            {
                ReadState(device);
            }
        }

        /// <summary>Edge detection — fires the EVENT on closed/open changes of switch inputs.</summary>
        public void OnStatus(ShellyDevice device, IReadOnlyList<string> keys)
        {
            foreach (var key in keys)
            {
                var c = device.Find(key);
                // Components that are missing, are not inputs, or are buttons are skipped.
                if (c == null || c.Kind != ComponentKind.Input || c.InputType == "button")
                {
                    continue;   // button events come from input:<n> — level edge is ambiguous
                }
                bool? previous;
                // An event needs a known previous level, both levels non-null and a change; e.g.
                // input 0 going from false to true raises "input1Closed". The first report for an
                // unseen input only records its level.
                bool known = _inputStates.TryGetValue(c.Id, out previous);
                _inputStates[c.Id] = c.InputState;
                if (known && previous != c.InputState && c.InputState != null && previous != null)
                {
                    Raise(EventId(c.Id, c.InputState == true ? "Closed" : "Open"));
                }
            }
            ReadState(device);
        }

        /// <summary>Button event from the input:<n> component — fires the matching EVENT:
        /// single_push → Click, double_push → DoubleClick, long_push → Hold.</summary>
        public void OnInputEvent(ShellyDevice device, ShellyInputEvent e)
        {
            // Stored even for names with no matching event, so the inputs text still shows them.
            _lastEvents[e.InputId] = e.EventName;
            string suffix = EventSuffix(e.EventName);
            if (suffix != null)
            {
                Raise(EventId(e.InputId, suffix));
            }
            ReadState(device);
        }

        /// <summary>
        /// Unmapped names return null and raise nothing.
        /// </summary>
        private static string EventSuffix(string ev)
        {
            switch (ev)
            {
                case "single_push":
                    return "Click";
                case "double_push":
                    return "DoubleClick";
                case "long_push":
                    return "Hold";
                case "btn_down":
                    return "Pressed";
                case "btn_up":
                    return "Released";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Ids are one-based in the name: input 0 with "Click" becomes "input1Click".
        /// </summary>
        internal static string EventId(int inputId, string suffix)
            => "input" + (inputId + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + suffix;

        /// <summary>
        /// Returns a copy, so a later rebuild does not affect callers that enumerate it.
        /// </summary>
        internal IEnumerable<string> EventIds => _events.Keys.ToList();

        private void Raise(string id)
        {
            ManuallyRaisedEventInstance evt;
            // Ignored before Start and for ids with no defined event, such as those of analog
            // inputs.
            if (Suppress || !_events.TryGetValue(id, out evt))
            {
                return;
            }
            try
            {
                // A failure is logged and swallowed so status processing continues.
                evt.RaiseEvent(null);
            }
            catch (Exception ex)
            {
                Platform.LogError("Evento " + id + " falhou: " + ex.Message);
            }
        }

        public override void ApplyDevice(ShellyDevice device)
        {
            // Event definitions are refreshed before ReadState recomputes the input texts.
            DeviceLabel = device.DisplayName;
            UpdateEvents(device);
            ReadState(device);
        }

        public override void Refresh()
        {
            base.Refresh();
            var device = Device;
            if (device != null)
            {
                ApplyDevice(device);
            }
        }

        private void ReadState(ShellyDevice d)
        {
            DeviceLabel = d.DisplayName;
            DeviceStatus = S.DeviceStatus(d);
            DeviceInfo = S.DeviceInfo(d);
            // Tile status follows the device's Online flag, even though the online indicator is
            // always true.
            TileStatus = d.Online ? S.Online : S.Offline;   // parent tile status

            var inputs = d.Components.Where(c => c.Kind == ComponentKind.Input).ToList();
            HasInputs = inputs.Count > 0;
            // Lists every input, analog included, separated by two spaces.
            InputsText = inputs.Count == 0
                ? S.NoInputs
                : string.Join("  ", inputs.Select(c =>
                {
                    string last;
                    return S.InputState(c, _lastEvents.TryGetValue(c.Id, out last) ? last : null);
                }));

            // Only temperature and humidity components count as sensors.
            var sensors = d.Components.Where(c => c.Kind == ComponentKind.Temperature || c.Kind == ComponentKind.Humidity).ToList();
            HasSensors = sensors.Count > 0;
            SensorsText = S.Sensors(sensors);

            if (!d.Online)
            {
                // Clears any pending message such as the reboot status once the device is offline.
                ActionStatus = string.Empty;
            }
        }

        #endregion

        #region Eventos dinâmicos das entradas

        private void UpdateEvents(ShellyDevice device)
        {
            // Buttons give click/double/hold events; switches give closed/open.
            var inputs = device.Components.Where(c => c.Kind == ComponentKind.Input && c.InputType != "analog").ToList();
            // The key encodes id and type per input, e.g. two button inputs give
            // "0button,1button"; an unchanged key skips the rebuild.
            string key = string.Join(",", inputs.Select(c => c.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) + c.InputType));
            if (key == _definitionsKey)
            {
                return;
            }
            _definitionsKey = key;

            // Removal and re-adding happen under the definition lock so the entity's definitions
            // are replaced as one step.
            using (DefinitionLock.Enter())
            {
                foreach (var id in _events.Keys)
                {
                    RemoveEvent(id);
                }
                // RemoveEvent only unregisters, so the local map is cleared afterwards.
                _events.Clear();
                foreach (var c in inputs)
                {
                    string n = (c.Id + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    // Buttons get five events; every other non-analog type gets Closed and Open.
                    if (c.InputType == "button")
                    {
                        AddInputEvent(EventId(c.Id, "Click"), "Input " + n + " Click");
                        AddInputEvent(EventId(c.Id, "DoubleClick"), "Input " + n + " Double Click");
                        AddInputEvent(EventId(c.Id, "Hold"), "Input " + n + " Hold");
                        AddInputEvent(EventId(c.Id, "Pressed"), "Input " + n + " Pressed");
                        AddInputEvent(EventId(c.Id, "Released"), "Input " + n + " Released");
                    }
                    else
                    {
                        AddInputEvent(EventId(c.Id, "Closed"), "Input " + n + " Closed");
                        AddInputEvent(EventId(c.Id, "Open"), "Input " + n + " Open");
                    }
                }
            }
            // The change is announced only after Start, even when no events were built before.
            if (Started)
            {
                RaiseDefinitionChangedEvent();   // only after the driver is active
            }
        }

        private void AddInputEvent(string id, string friendlyName)
        {
            // Each event is registered on the entity and kept in the map so Raise can find it.
            var evt = DynamicDefinitions.Event(id, friendlyName);
            AddEvent(this, id, evt);
            _events[id] = evt;
        }

        #endregion
    }
}
