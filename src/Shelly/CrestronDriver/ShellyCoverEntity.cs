/*
 * One cover component of a device, found by component Id, whose state is read into position,
 * isOpen, hasPosition, a tile icon and status text. Open, close and stop go straight to the
 * controller; setPosition updates the local position optimistically and arms a 400 ms one-shot
 * timer that each new call re-arms, so FlushPosition sends only the last value of a burst. While a
 * position is pending, ReadState does not overwrite the local position with device reports. Action
 * commands cancel any pending position before sending, and failed commands re-read status through
 * Run and ApplyStatus.
 */
using System;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using EvvoNia.Shelly.Core;

namespace EvvoNia.Shelly.CrestronDriver
{
    /// <summary>One device cover (shade/blind): open/close/stop, position 0..100 (0 = closed).
    /// The position command is debounced: sliders fire per step, only the last hit goes to
    /// the device.</summary>
    internal sealed class ShellyCoverEntity : ShellyChildEntity
    {
        private static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(400);

        private readonly Timer _positionTimer;
        private double _position;            // 0 closed, 100 open
        private double? _pendingPosition;
        private readonly object _pendingLock = new object();   // guards _pendingPosition and its flush
        private bool _isOpen;
        private bool _hasPosition;
        private string _tileIcon;

        public ShellyCoverEntity(string controllerId, string mac, ShellyComponent component, ShellyPlatformDriver platform,
            DriverImplementationResources resources, string dataDir)
            : base(controllerId, mac, "cover", platform, resources, dataDir)
        {
            _tileIcon = "icShadesClosed";   // visible default meanwhile (definition before status)
            Id = component.Id;
            // Created disabled; SetPosition arms it and Action disarms it.
            _positionTimer = new Timer(_ => FlushPosition(), null, Timeout.Infinite, Timeout.Infinite);

            // Dynamic number property 0..100 in steps of 1, read from _position each time it is
            // queried.
            AddProperty(this, "position",
                DynamicDefinitions.Number("Position", 0, 100, 1, "%",
                    e => ((ShellyCoverEntity)e)._position));

            // Runs while Suppress is still true, so initial values are stored without
            // notifications.
            ReadState(component);
        }

        public int Id { get; }
        public double Position => _position;

        /// <summary>
        /// Re-resolved on every access; null when the device or the cover component is not found.
        /// </summary>
        private ShellyComponent Component => Device?.Find(ComponentKind.Cover, Id);

        #region Propriedades (LEAF)

        [EntityProperty(Id = "isOpen", Type = DriverEntityValueType.Boolean)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool IsOpen
        {
            get => _isOpen;
            private set => Set("isOpen", value, ref _isOpen);
        }

        [EntityProperty(Id = "hasPosition", Type = DriverEntityValueType.Boolean)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool HasPosition
        {
            get => _hasPosition;
            private set => Set("hasPosition", value, ref _hasPosition);
        }

        [EntityProperty(Id = "tileIcon", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string TileIcon
        {
            get => _tileIcon;
            private set => Set("tileIcon", value, ref _tileIcon);
        }

        #endregion

        #region Comandos

        [EntityCommand(Id = "open", FriendlyName = "Open")]
        [EntityCommandMetadata(Programmable = true)]
        public void Open() => Action("Open");

        [EntityCommand(Id = "close", FriendlyName = "Close")]
        [EntityCommandMetadata(Programmable = true)]
        public void Close() => Action("Close");

        [EntityCommand(Id = "stop", FriendlyName = "Stop")]
        [EntityCommandMetadata(Programmable = true)]
        public void StopCover() => Action("Stop");

        [EntityCommand(Id = "setIsOpen")]
        public void SetIsOpen([EntityParameter(Id = "value", Type = DriverEntityValueType.Boolean)] bool value)
            => Action(value ? "Open" : "Close");

        [EntityCommand(Id = "setPosition", FriendlyName = "Set Position")]
        [EntityCommandMetadata(Programmable = true)]
        public void SetPosition([EntityParameter(Id = "value", Type = DriverEntityValueType.UnsignedShort)] double value)
        {
            if (Blocked())
            {
                // Republishing the device state undoes the slider value the user just moved.
                ApplyStatus();
                return;
            }
            // Clamped to 0..100 after rounding, e.g. 57.6 → 58, 150 → 100, -3 → 0.
            value = Math.Max(0, Math.Min(100, Math.Round(value)));
            lock (_pendingLock)
            {
                _pendingPosition = value;
            }
            // Bypasses Set, so the value is notified even when equal to the current one.
            _position = value;
            Notify("position", value);        // optimistic
            // Change restarts the due time with no period: calls at 0, 100 and 200 ms give a
            // single flush near 600 ms carrying the third value.
            _positionTimer.Change(Debounce, Timeout.InfiniteTimeSpan);   // (re)arm
        }

        private void Action(string action)
        {
            // Dropping the pending value and stopping the timer keeps a queued slider position
            // from overriding the open, close or stop; a timer callback already waiting on the
            // lock then finds nothing pending.
            lock (_pendingLock)
            {
                _pendingPosition = null;
                _positionTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
            if (Blocked())
            {
                ApplyStatus();
                return;
            }
            Run(Controller.CoverAction(Mac, Id, action));
        }

        private void FlushPosition()
        {
            // Copied, cleared and sent under the lock; a SetPosition arriving meanwhile queues a
            // fresh value.
            lock (_pendingLock)
            {
                // Reading and clearing inside the lock pairs with SetPosition and Action, so each
                // pending value is sent at most once.
                double? pending = _pendingPosition;
                if (pending == null)
                {
                    return;
                }
                _pendingPosition = null;
                // The cast only drops a zero fraction, since SetPosition already rounded the
                // value.
                Run(Controller.CoverGoTo(Mac, Id, (int)pending.Value));
            }
        }

        #endregion

        #region ShellyChildEntity

        public override void ApplyStatus()
        {
            var c = Component;
            if (c == null)
            {
                // A missing device or component leaves the published state as it is.
                return;
            }
            ReadState(c);
            // Needed because _position is written directly, not through a Set overload.
            Notify("position", _position);
        }

        private void ReadState(ShellyComponent c)
        {
            HasPosition = c.Position != null;
            // While a position is pending, device reports leave _position alone. Otherwise a
            // numeric position wins, rounded; without one, state "open" means 100 and "closed"
            // means 0, and other states keep the last value.
            if (_pendingPosition == null)
            {
                if (c.Position != null)
                {
                    _position = Math.Round(c.Position.Value);
                }
                else if (c.CoverState == "open")
                {
                    _position = 100;
                }
                else if (c.CoverState == "closed")
                {
                    _position = 0;
                }
            }

            // Example: state "stopped" at position 30 is open; "closed" is never open; "opening"
            // is open even at 0.
            IsOpen = c.CoverState == "open" || c.CoverState == "opening" ||
                     (c.CoverState != "closed" && _position > 0);

            // The state checks take priority: "open" at position 0 still shows the open icon. A
            // stopped cover at 50 shows the semi-open icon.
            if (_position >= 99 || c.CoverState == "open")
            {
                TileIcon = "icShadesOpen";
            }
            else if (_position <= 1 || c.CoverState == "closed")
            {
                TileIcon = "icShadesClosed";
            }
            else
            {
                TileIcon = "icShadesSemiOpen";
            }
            TileStatus = S.CoverState(c);
        }

        public override void ApplyDevice(ShellyDevice device)
        {
            DeviceLabel = Platform.ChildName(device, ComponentKind.Cover, Id);
        }

        public override void Refresh()
        {
            // Labels first, then the device label, then the component state.
            base.Refresh();
            var device = Device;
            if (device != null)
            {
                ApplyDevice(device);
            }
            ApplyStatus();
        }

        #endregion

        public override void Dispose()
        {
            // The timer is disposed before the base so no flush can start afterwards.
            _positionTimer.Dispose();
            base.Dispose();
        }
    }
}
