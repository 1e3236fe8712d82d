/*
 * Presents one light-type component of a Shelly device (a relay switch, a dimmer, or an RGB or
 * RGBW channel) as a Crestron entity with on/off, level, white and colour commands. Most commands
 * first publish the expected state locally, then send the request through the controller with Run.
 * Slider-style level and white changes are held as pending values and sent by one-shot timers
 * after 250 ms with no further change, so a drag produces one request. While a level is pending,
 * device status leaves the local level alone. Direct commands cancel any pending level first.
 */
using System;
using System.Globalization;
using System.Threading;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Crestron.DeviceDrivers.EntityModel.Data;
using EvvoNia.Shelly.Core;

namespace EvvoNia.Shelly.CrestronDriver
{
    /// <summary>
    /// Light entity. Level mirrors the relay channel ON/OFF state (0 off, 100 on), so a
    /// dimmable and a relay mode read the same.
    /// </summary>
    internal sealed class ShellyLightEntity : ShellyChildEntity
    {
        /// <summary>
        /// One-shot debounce timer. It is created disarmed and re-armed by each SetLevel call, so
        /// FlushLevel sends only the last value set within the window.
        /// </summary>
        private readonly Timer _levelTimer;
        /// <summary>
        /// Same debounce pattern for SetWhite, flushed by FlushWhite.
        /// </summary>
        private readonly Timer _whiteTimer;
        private static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(250);
        /// <summary>
        /// Preset RGB triples in the 0–255 channel range, passed to SetColor unchanged.
        /// </summary>
        private static readonly int[] White = { 255, 255, 255 };
        private static readonly int[] Warm = { 255, 147, 41 };
        private static readonly int[] Red = { 255, 0, 0 };
        private static readonly int[] Green = { 0, 255, 0 };
        private static readonly int[] Blue = { 0, 0, 255 };
        /// <summary>
        /// Level and white are both kept on a 0–100 scale. White arrives from the device as 0–255
        /// and is converted in ReadState.
        /// </summary>
        private double _level;
        private double _white;
        /// <summary>
        /// Non-null while a debounced value waits to be sent. While it is set, ReadState keeps the
        /// device's value from overwriting the local one.
        /// </summary>
        private double? _pendingLevel;
        private double? _pendingWhite;
        private readonly object _pendingLock = new object();   // guards the pending values and their flushes
        private bool _isOn;
        private string _tileIcon = "icLightsOffRegular";
        private string _detail = string.Empty;
        public ShellyLightEntity(string controllerId, string mac, ShellyComponent component, ShellyPlatformDriver platform,
            DriverImplementationResources resources, string dataDir)
            : base(controllerId, mac, "light", platform, resources, dataDir)
        {
            // Only the kind and id are kept. Component looks the live component up again on every
            // access.
            Kind = component.Kind;
            Id = component.Id;

            _levelTimer = new Timer(_ => FlushLevel(), null, Timeout.Infinite, Timeout.Infinite);
            _whiteTimer = new Timer(_ => FlushWhite(), null, Timeout.Infinite, Timeout.Infinite);

            // Level and white are dynamic numeric properties (0–100, step 1) whose getters read
            // the backing fields.
            AddProperty(this, "level", DynamicDefinitions.Number("Level", 0, 100, 1, "%", e => ((ShellyLightEntity)e)._level));
            AddProperty(this, "white", DynamicDefinitions.Number("White", 0, 100, 1, "%", e => ((ShellyLightEntity)e)._white));
            // Seeds the fields and tile from the component passed in, before any status update
            // arrives.
            ReadState(component);
        }

        public ComponentKind Kind { get; }
        public int Id { get; }
        public double Level => _level;
        /// <summary>
        /// Every kind except Switch counts as dimmable, including Rgb and Rgbw.
        /// </summary>
        private bool Dimmable => Kind != ComponentKind.Switch;

        /// <summary>
        /// Null when there is no device or no matching component. Every caller checks for this.
        /// </summary>
        private ShellyComponent Component => Device?.Find(Kind, Id);

        [EntityProperty(Id = "isOn", FriendlyName = "On", Type = DriverEntityValueType.Boolean)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool IsOn { get => _isOn; private set => Set("isOn", value, ref _isOn); }

        [EntityProperty(Id = "tileIcon", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string TileIcon { get => _tileIcon; private set => Set("tileIcon", value, ref _tileIcon); }

        [EntityProperty(Id = "isDimmable", Type = DriverEntityValueType.Boolean)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool IsDimmable => Dimmable;

        [EntityProperty(Id = "isRelay", Type = DriverEntityValueType.Boolean)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool IsRelay => !Dimmable;

        [EntityProperty(Id = "isColor", Type = DriverEntityValueType.Boolean)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool IsColor => Kind == ComponentKind.Rgb || Kind == ComponentKind.Rgbw;

        [EntityProperty(Id = "isRgbw", Type = DriverEntityValueType.Boolean)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool IsRgbw => Kind == ComponentKind.Rgbw;

        [EntityProperty(Id = "detail", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Detail { get => _detail; private set => Set("detail", value, ref _detail); }

        [EntityCommand(Id = "setIsOn", FriendlyName = "Set On")]
        public void SetIsOn([EntityParameter(Id = "value", Type = DriverEntityValueType.Boolean)] bool value)
        {
            if (value) TurnOn(); else TurnOff();
        }

        [EntityCommand(Id = "setLevel", FriendlyName = "Set Level")]
        [EntityCommandMetadata(Programmable = true)]
        public void SetLevel([EntityParameter(Id = "value", Type = DriverEntityValueType.Number)] double value)
        {
            // When blocked, properties are re-read from the device instead of showing the
            // requested value.
            if (Blocked()) { ApplyStatus(); return; }
            // Clamps to 0–100 and rounds. For example, 42.6 becomes 43, 130 becomes 100 and -5
            // becomes 0.
            value = Math.Max(0, Math.Min(100, Math.Round(value)));
            // A relay has no level, so any positive value means on and zero means off.
            if (!Dimmable)
            {
                if (value > 0) TurnOn(); else TurnOff();
                return;
            }
            // The pending value is stored and shown at once. Restarting the timer on every call
            // pushes the send 250 ms past the last change.
            lock (_pendingLock) _pendingLevel = value;
            Publish(value);
            _levelTimer.Change(Debounce, Timeout.InfiniteTimeSpan);
        }

        [EntityCommand(Id = "setWhite", FriendlyName = "Set White")]
        [EntityCommandMetadata(Programmable = true)]
        public void SetWhite([EntityParameter(Id = "value", Type = DriverEntityValueType.Number)] double value)
        {
            // Only RGBW has a separate white channel. Other kinds ignore this command.
            if (Kind != ComponentKind.Rgbw) return;
            if (Blocked()) { ApplyStatus(); return; }
            value = Math.Max(0, Math.Min(100, Math.Round(value)));
            lock (_pendingLock) _pendingWhite = value;
            // Updates white directly rather than through Publish, so the on-state and tile are
            // unchanged.
            _white = value;
            Notify("white", value);
            _whiteTimer.Change(Debounce, Timeout.InfiniteTimeSpan);
        }

        [EntityCommand(Id = "turnOn", FriendlyName = "On")]
        [EntityCommandMetadata(Programmable = true)]
        public void TurnOn()
        {
            // Cancelling first keeps a debounced level flush from arriving after this command and
            // overriding it.
            CancelPending();
            if (Blocked()) { ApplyStatus(); return; }
            // A dimmer shows its last brightness, raised to at least 1 so IsOn becomes true, or
            // 100 if the component is missing. A relay shows 100.
            Publish(Dimmable ? Math.Max(1, Component?.Brightness ?? 100) : 100);
            Run(Controller.SetOn(Mac, Kind, Id, true));
        }

        [EntityCommand(Id = "turnOff", FriendlyName = "Off")]
        [EntityCommandMetadata(Programmable = true)]
        public void TurnOff()
        {
            CancelPending();
            if (Blocked()) { ApplyStatus(); return; }
            Publish(0);
            Run(Controller.SetOn(Mac, Kind, Id, false));
        }

        [EntityCommand(Id = "toggle", FriendlyName = "Toggle")]
        [EntityCommandMetadata(Programmable = true)]
        public void Toggle()
        {
            CancelPending();
            if (Blocked()) { ApplyStatus(); return; }
            // Nothing is published here. The new state shows only when a status update arrives.
            Run(Controller.Toggle(Mac, Kind, Id));
        }

        [EntityCommand(Id = "setLevelWithRamp", FriendlyName = "Set Level With Ramp")]
        [EntityCommandMetadata(Programmable = true)]
        public void SetLevelWithRamp([EntityParameter(Id = "level", Type = DriverEntityValueType.Number)] double level,
            [EntityParameter(Id = "rampSeconds", Type = DriverEntityValueType.Number)] double rampSeconds)
        {
            CancelPending();
            if (Blocked()) { ApplyStatus(); return; }
            level = Math.Max(0, Math.Min(100, Math.Round(level)));
            // A relay can only be fully on. A switch asked for 40 therefore shows 100 locally,
            // while 40 is still sent.
            Publish(Dimmable || level == 0 ? level : 100);
            // A negative ramp is raised to 0. The ramp time itself is not rounded.
            Run(Controller.SetLevel(Mac, Kind, Id, (int)level, Math.Max(0, rampSeconds)));
        }

        [EntityCommand(Id = "setColor", FriendlyName = "Set Color")]
        [EntityCommandMetadata(Programmable = true)]
        public void SetColor([EntityParameter(Id = "red", Type = DriverEntityValueType.Number)] double red,
            [EntityParameter(Id = "green", Type = DriverEntityValueType.Number)] double green,
            [EntityParameter(Id = "blue", Type = DriverEntityValueType.Number)] double blue)
        {
            // Each channel is clamped and rounded to 0–255. For example, 300.4 becomes 255, -1
            // becomes 0 and 127.5 becomes 128. White is left unspecified.
            SendColor(new[] { ToByte(red), ToByte(green), ToByte(blue) }, null);
        }

        // Preset palette. RGBW uses its dedicated white LED with the colour channels off;
        // RGB has no white channel of its own, so it gets a full-brightness white colour.
        [EntityCommand(Id = "colorWhite", FriendlyName = "Color White")]
        [EntityCommandMetadata(Programmable = true)]
        public void ColorWhite()
        {
            // RGBW shows white through its white LED: all three colour channels are zero and white
            // is set to 255.
            if (Kind == ComponentKind.Rgbw)
            {
                SendColor(new int[3], 255);
                return;
            }
            SendColor(White, null);
        }

        /// <summary>
        /// For RGBW the presets send white 0, which switches the white LED off. For RGB, null
        /// leaves white out of the request.
        /// </summary>
        [EntityCommand(Id = "colorWarm", FriendlyName = "Color Warm")]
        [EntityCommandMetadata(Programmable = true)]
        public void ColorWarm() => SendColor(Warm, Kind == ComponentKind.Rgbw ? 0 : null);

        [EntityCommand(Id = "colorRed", FriendlyName = "Color Red")]
        [EntityCommandMetadata(Programmable = true)]
        public void ColorRed() => SendColor(Red, Kind == ComponentKind.Rgbw ? 0 : null);

        [EntityCommand(Id = "colorGreen", FriendlyName = "Color Green")]
        [EntityCommandMetadata(Programmable = true)]
        public void ColorGreen() => SendColor(Green, Kind == ComponentKind.Rgbw ? 0 : null);

        [EntityCommand(Id = "colorBlue", FriendlyName = "Color Blue")]
        [EntityCommandMetadata(Programmable = true)]
        public void ColorBlue() => SendColor(Blue, Kind == ComponentKind.Rgbw ? 0 : null);

        private void SendColor(int[] rgb, int? white)
        {
            // Kinds without colour ignore colour commands.
            if (!IsColor) return;
            CancelPending();
            if (Blocked()) { ApplyStatus(); return; }
            Run(Controller.SetColor(Mac, Kind, Id, rgb, white));
        }

        private static int ToByte(double v) => (int)Math.Max(0, Math.Min(255, Math.Round(v)));

        public override void ApplyStatus()
        {
            var c = Component;
            // With no component found, nothing is updated or notified.
            if (c == null) return;
            // ReadState writes the level and white fields directly, so these Notify calls are what
            // publish them.
            ReadState(c);
            Notify("level", _level);
            Notify("white", _white);
            Notify("isOn", _isOn);
            UpdateTile();
        }

        private void ReadState(ShellyComponent c)
        {
            // Skipped while a slider value is pending, so the slider does not jump back to the old
            // device level.
            if (_pendingLevel == null)
            {
                _level = c.Level;
                IsOn = _level > 0;
            }
            if (_pendingWhite == null && c.White.HasValue)
            {
                // Device white 0–255 becomes a percentage. For example, 128 gives 50.2, rounded to
                // 50.
                _white = Math.Round(c.White.Value * 100 / 255d);
            }
            UpdateTile();
            Detail = BuildDetail(c);
        }

        public override void ApplyDevice(ShellyDevice device)
        {
            DeviceLabel = Platform.ChildName(device, Kind, Id);
        }

        public override void Refresh()
        {
            // Capability flags are computed properties without setters, so they are re-notified
            // here explicitly.
            base.Refresh();
            var d = Device;
            if (d != null) ApplyDevice(d);
            Notify("isDimmable", Dimmable);
            Notify("isRelay", !Dimmable);
            Notify("isColor", IsColor);
            Notify("isRgbw", IsRgbw);
            ApplyStatus();
        }

        private void Publish(double level)
        {
            // Level is notified only when it changes. IsOn and the tile are re-evaluated on every
            // call.
            if (!_level.Equals(level))
            {
                _level = level;
                Notify("level", level);
            }
            IsOn = level > 0;
            UpdateTile();
        }

        private void UpdateTile()
        {
            // The tile shows Off when off. When on, it shows a percentage for dimmable kinds and
            // On for relays.
            TileIcon = _isOn ? "icLightsOnRegular" : "icLightsOffRegular";
            if (!_isOn) TileStatus = S.Off;
            else TileStatus = Dimmable ? S.Percent(_level) : S.On;
        }

        private string BuildDetail(ShellyComponent c)
        {
            // Formatted with invariant culture and "0.#". For example, 12.34 becomes "12.3 W" and
            // 5 becomes "5 W".
            var power = c.Power.HasValue ? c.Power.Value.ToString("0.#", CultureInfo.InvariantCulture) + " W" : string.Empty;
            var color = c.Rgb != null ? "RGB " + string.Join(",", c.Rgb) : string.Empty;
            if (c.Kind == ComponentKind.Rgbw && c.White.HasValue)
            {
                // The white value appended here is the raw rounded device value, not the 0–100
                // percentage.
                color += (color.Length > 0 ? " " : string.Empty) + "W " + Math.Round(c.White.Value).ToString(CultureInfo.InvariantCulture);
            }
            // Both parts give text such as "RGB 255,0,0 W 128 - 12.3 W". With one part, only that
            // part is shown, and with neither the text is empty.
            if (power.Length > 0 && color.Length > 0) return color + " - " + power;
            return power.Length > 0 ? power : color;
        }

        /// <summary>
        /// Clears only the pending level and stops its timer. A pending white value is left to
        /// flush.
        /// </summary>
        private void CancelPending()
        {
            lock (_pendingLock)
            {
                _pendingLevel = null;
                _levelTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        private void FlushLevel()
        {
            // This runs on a timer thread. Clearing the pending value before sending lets status
            // updates drive the level again; the lock keeps a cancel from slipping in between.
            lock (_pendingLock)
            {
                var level = _pendingLevel;
                if (level == null) return;
                _pendingLevel = null;
                // The value was already rounded in SetLevel, so the int cast is exact. No ramp is
                // sent.
                Run(Controller.SetLevel(Mac, Kind, Id, (int)level.Value, null));
            }
        }

        private void FlushWhite()
        {
            lock (_pendingLock)
            {
                var white = _pendingWhite;
                if (white == null) return;
                _pendingWhite = null;
                // Percent is converted back to 0–255: 50 gives 127.5, which rounds to 128. The
                // colour channels are sent as null, so only white is set.
                Run(Controller.SetColor(Mac, Kind, Id, null, (int)Math.Round(white.Value * 255 / 100d)));
            }
        }

        public override void Dispose()
        {
            // Timers are disposed before the base, so no flush is still scheduled when the rest of
            // the entity is torn down.
            _levelTimer.Dispose();
            _whiteTimer.Dispose();
            base.Dispose();
        }
    }
}
