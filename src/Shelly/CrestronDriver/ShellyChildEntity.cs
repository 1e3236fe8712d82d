/*
 * Base behaviour for the child entities of the platform driver: each loads a UI definition from a
 * subfolder of the driver data directory, registers the two extension commands and the label
 * properties, and publishes online/ready indicators plus label and tile strings. Property setters
 * go through the Set overloads, which store a new value and notify only when it differs and
 * Suppress is false. Suppress starts true, so values written during construction stay silent until
 * Start lifts it, marks ready, computes online, pushes the UI definition and calls Refresh; Stop
 * clears both indicators. Subclass commands check Blocked first and hand their device tasks to
 * Run, which re-reads status when a command fails.
 */
using System;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using EvvoNia.Shelly.Core;

namespace EvvoNia.Shelly.CrestronDriver
{
    /// <summary>Common base for the child entities (device itself, relays, switches). Holds the
    /// shared indicators (online/ready), the shared UI definition and common behaviour, and
    /// extension:doCommand / extension:setPropertyValue as commands.</summary>
    internal abstract class ShellyChildEntity : ReflectedAttributeDriverEntity
    {
        private readonly UiDefinitionProperty _uiDefinition;
        private bool _isOnline;
        private bool _isReady;
        private string _deviceLabel;
        private string _tileStatus;

        protected ShellyChildEntity(string controllerId, string mac, string uiFolder,
            ShellyPlatformDriver platform, DriverImplementationResources resources, string driverDataDirectoryPath)
            : base(controllerId)
        {
            Platform = platform;
            Mac = mac;

            string uiDir = System.IO.Path.Combine(driverDataDirectoryPath, uiFolder);
            // A null result from the loader makes the constructor throw, so an entity cannot be
            // built without its UI definition folder under the data directory.
            _uiDefinition = UiDefinitionProperty.LoadFromDirectoryIfExists(uiDir, resources.InitLogger)
                            ?? throw new InvalidOperationException("UiDefinition not found at '" + uiDir + "'.");
            AddProperty(this, "extension:uiDefinition", _uiDefinition);

            AddCommand(this, "extension:doCommand",
                new ExtensionDoCommandExecutor(GetCommand, resources.Logger));
            AddCommand(this, "extension:setPropertyValue",
                new ExtensionSetPropertyValueExecutor(GetCommand, resources.Logger));

            // The strings are supplied as a delegate, so label text is read from the platform when
            // needed rather than captured now.
            LabelProperties.Register((id, property) => AddProperty(this, id, property), () => Platform.Strings);
        }

        protected ShellyPlatformDriver Platform { get; }
        public string Mac { get; }
        protected ShellyController Controller => Platform.Controller;
        /// <summary>
        /// Re-resolved by MAC on every access and null when Controller is null, so callers check
        /// the result before use.
        /// </summary>
        protected ShellyDevice Device => Controller?.FindByMac(Mac);
        protected Strings S => Platform.Strings;
        /// <summary>
        /// Starts true so that setters run during construction only update fields; Start sets it to
        /// false, after which every change is notified.
        /// </summary>
        protected bool Suppress { get; set; } = true;
        protected bool Started { get; private set; }

        /// <summary>true: the child always reports online. false: the child follows the
        /// remote device.</summary>
        protected virtual bool AlwaysOnline => false;

        #region Indicadores (overrides das ShellyPropertyEntities)

        [EntityProperty(Id = "onlineIndicator:isOnline", Type = DriverEntityValueType.Boolean)]
        public bool OnlineIndicatorIsOnline
        {
            get => _isOnline;
            private set => Set("onlineIndicator:isOnline", value, ref _isOnline);
        }

        [EntityProperty(Id = "readyIndicator:isReady", Type = DriverEntityValueType.Boolean)]
        public bool ReadyIndicatorIsReady
        {
            get => _isReady;
            private set => Set("readyIndicator:isReady", value, ref _isReady);
        }

        #endregion

        #region Labels comuns

        [EntityProperty(Id = "deviceLabel", FriendlyName = "Device Label", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string DeviceLabel
        {
            get => _deviceLabel;
            protected set => Set("deviceLabel", value, ref _deviceLabel);
        }

        [EntityProperty(Id = "tileStatus", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string TileStatus
        {
            get => _tileStatus;
            protected set => Set("tileStatus", value, ref _tileStatus);
        }

        #endregion

        #region Ciclo de vida

        public void Start()
        {
            // Suppress is cleared before the indicators are set so that the ready and online
            // changes below are sent out.
            Started = true;
            Suppress = false;
            ReadyIndicatorIsReady = true;
            UpdateOnline();
            // The UI definition is announced only when it yields a value.
            var value = _uiDefinition.GetValue(null, null);
            if (value.HasValue)
            {
                NotifyPropertyChanged("extension:uiDefinition", value.Value);
            }
            // Virtual: subclasses extend Refresh to re-read their device or component and
            // republish it.
            Refresh();
        }

        public virtual void Stop()
        {
            // Suppress stays false after Start, so both changes are notified.
            ReadyIndicatorIsReady = false;
            OnlineIndicatorIsOnline = false;
        }

        /// <summary>Updates the indicator by the parent device (platform state).</summary>
        public void UpdateOnline()
        {
            var device = Device;
            // AlwaysOnline short-circuits the check; otherwise the device must be found and report
            // Online.
            OnlineIndicatorIsOnline = AlwaysOnline ||
                                      (device != null && device.Online);
        }

        /// <summary>Notifica todos os valores atuais.</summary>
        public virtual void Refresh()
        {
            // Pushes every label value unconditionally, bypassing the change checks in Set.
            LabelProperties.NotifyAll((id, value) => NotifyPropertyChanged(id, value), S);
        }

        /// <summary>Atualiza a partir do dispositivo recebido.</summary>
        public virtual void ApplyDevice(ShellyDevice device)
        {
        }

        public abstract void ApplyStatus();

        #endregion

        #region Comandos

        /// <summary>true if the command must not go to the device (licence). Logs the ignore.</summary>
        protected bool Blocked()
        {
            // Licensed platforms let every command through; otherwise the command is logged and
            // reported as blocked.
            if (Platform.IsLicensed)
            {
                return false;
            }
            Platform.LogInfo(ControllerId + ": comando ignorado (licença)");
            return true;
        }

        /// <summary>Executes the command and pulls the current state back if it fails.</summary>
        protected void Run(Task<bool> command)
        {
            // The continuation runs on the thread pool; because Status is tested first, Result is
            // only read on a completed task. A faulted, cancelled or false-returning command
            // triggers ApplyStatus, which republishes the device state and undoes optimistic
            // values.
            command.ContinueWith(t =>
            {
                if (t.Status != TaskStatus.RanToCompletion || !t.Result)
                {
                    ApplyStatus();
                }
            }, TaskScheduler.Default);
        }

        #endregion

        #region Notificação de propriedades

        protected void Set(string id, string value, ref string field)
        {
            // Null is stored as an empty string, so setting null over an empty field produces no
            // notification; comparison is ordinal.
            value = value ?? string.Empty;
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }
            field = value;
            if (!Suppress)
            {
                NotifyPropertyChanged(id, new DriverEntityValue(value));
            }
        }

        protected void Set(string id, bool value, ref bool field)
        {
            if (field == value)
            {
                return;
            }
            field = value;
            if (!Suppress)
            {
                NotifyPropertyChanged(id, new DriverEntityValue(value));
            }
        }

        protected void Set(string id, double value, ref double field)
        {
            // Equals rather than == so that NaN over NaN counts as unchanged and is not notified
            // again.
            if (field.Equals(value))
            {
                return;
            }
            field = value;
            if (!Suppress)
            {
                NotifyPropertyChanged(id, new DriverEntityValue(value));
            }
        }

        /// <summary>
        /// The Notify overloads neither compare nor store; they serve values kept in fields outside
        /// Set, and still respect Suppress.
        /// </summary>
        protected void Notify(string id, string value)
        {
            if (!Suppress)
            {
                NotifyPropertyChanged(id, new DriverEntityValue(value ?? string.Empty));
            }
        }

        protected void Notify(string id, bool value)
        {
            if (!Suppress)
            {
                NotifyPropertyChanged(id, new DriverEntityValue(value));
            }
        }

        protected void Notify(string id, double value)
        {
            if (!Suppress)
            {
                NotifyPropertyChanged(id, new DriverEntityValue(value));
            }
        }

        #endregion
    }
}
