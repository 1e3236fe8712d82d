// Stand-in for the Crestron driver SDK: what the host gives the driver (creation args, manifest,
// logger, configuration, children) and the controller through which the host uses the entities.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Crestron.DeviceDrivers.SDK
{
    /// <summary>Kind of tile a managed device shows as.</summary>
    public enum DeviceUxCategory
    {
        Light,
        Shade,
        Other
    }

    /// <summary>Writes one line per message to standard error.</summary>
    public sealed class DriverLogger
    {
        public void Info(string message)
        {
            Console.Error.WriteLine("[info] " + message);
        }

        public void Error(string message)
        {
            Console.Error.WriteLine("[error] " + message);
        }
    }

    /// <summary>The driver's embedded manifest.</summary>
    public sealed class DriverManifest
    {
        public string DriverName { get; internal set; }
        public string Version { get; internal set; }
    }

    /// <summary>The manifest and the loggers of a driver.</summary>
    public sealed class DriverImplementationResources
    {
        public DriverManifest Manifest { get; private set; }
        public DriverLogger Logger { get; } = new DriverLogger();
        public DriverLogger InitLogger { get; } = new DriverLogger();

        /// <summary>Reads the manifest embedded in <paramref name="entryPointType"/>'s assembly:
        /// JSON {"driverName","version",...}.</summary>
        public static DriverImplementationResources FromCreationArgs(DriverControllerCreationArgs args,
            Type entryPointType, string manifestResourceName)
        {
            using (Stream stream = entryPointType.Assembly.GetManifestResourceStream(manifestResourceName))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("Manifest resource '" + manifestResourceName + "' not found.");
                }
                using (JsonDocument json = JsonDocument.Parse(stream))
                {
                    JsonElement root = json.RootElement;
                    return new DriverImplementationResources
                    {
                        Manifest = new DriverManifest
                        {
                            DriverName = root.GetProperty("driverName").GetString(),
                            Version = root.GetProperty("version").GetString()
                        }
                    };
                }
            }
        }
    }

    /// <summary>What the host gives the driver when it creates it.</summary>
    public sealed class DriverControllerCreationArgs
    {
        public string InstanceId { get; set; }

        /// <summary>The driver's data folder.</summary>
        public string DataDirectory { get; set; }

        public string ProcessorMac { get; set; }
        public string ProcessorFirmware { get; set; }
        public string ProcessorModel { get; set; }
        public string ProjectName { get; set; }

        /// <summary>The child entities the platform hands to the host.</summary>
        public DriverChildEntities Children { get; } = new DriverChildEntities();
    }

    /// <summary>The platform's child entities, in the order they were added.</summary>
    public sealed class DriverChildEntities
    {
        private readonly List<ReflectedAttributeDriverEntity> _entities = new List<ReflectedAttributeDriverEntity>();

        /// <summary>An entity was added (true) or removed (false).</summary>
        internal event Action<ReflectedAttributeDriverEntity, bool> Changed;

        /// <summary>Hands a child entity to the host.</summary>
        public void Add(ReflectedAttributeDriverEntity entity)
        {
            lock (_entities) _entities.Add(entity);
            Changed?.Invoke(entity, true);
        }

        /// <summary>Takes a child entity back from the host.</summary>
        public void Remove(string controllerId)
        {
            ReflectedAttributeDriverEntity entity;
            lock (_entities)
            {
                entity = _entities.Find(e => e.ControllerId == controllerId);
                _entities.Remove(entity);
            }
            if (entity != null) Changed?.Invoke(entity, false);
        }

        internal List<ReflectedAttributeDriverEntity> ToList()
        {
            lock (_entities) return _entities.ToList();
        }
    }

    /// <summary>Passes the host's values for the manifest's configuration items to the platform.</summary>
    public sealed class DriverConfigurationController
    {
        private readonly Action<IReadOnlyDictionary<string, DriverEntityValue>> _apply;

        public DriverConfigurationController(Action<IReadOnlyDictionary<string, DriverEntityValue>> apply)
        {
            _apply = apply;
        }

        /// <summary>Values by configuration item id.</summary>
        public void Apply(IReadOnlyDictionary<string, DriverEntityValue> values)
        {
            _apply(values);
        }
    }

    /// <summary>The root entity (the platform) with its configuration.</summary>
    public sealed class ConfigurableDriverEntity
    {
        public ConfigurableDriverEntity(string controllerId, ReflectedAttributeDriverEntity entity,
            DriverConfigurationController configurationController)
        {
            ControllerId = controllerId;
            Entity = entity;
            ConfigurationController = configurationController;
        }

        internal string ControllerId { get; }
        internal ReflectedAttributeDriverEntity Entity { get; }
        internal DriverConfigurationController ConfigurationController { get; }
    }

    /// <summary>What the host loads from the driver assembly.</summary>
    public abstract class DriverAssemblyEntryPoint
    {
        public abstract DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args);
    }

    /// <summary>The host's view of a driver: its entities, their properties and commands.</summary>
    public abstract class DriverController : IDisposable
    {
        /// <summary>The root entity first, then the children in the order they were added.</summary>
        public abstract IReadOnlyList<string> ControllerIds { get; }

        /// <summary>The property ids of an entity; empty when there is no such entity.</summary>
        public abstract IReadOnlyList<string> GetPropertyIds(string controllerId);

        /// <summary>The current value; null when there is no such entity or property.</summary>
        public abstract DriverEntityValue? GetPropertyValue(string controllerId, string propertyId);

        /// <summary>Runs a command; returns what its callback delivered, or an error result for an
        /// unknown entity or command. Exceptions of the command reach the caller.</summary>
        public abstract DriverEntityCommandResult ExecuteCommand(string controllerId, string commandId,
            IDictionary<string, DriverEntityValue> arguments);

        /// <summary>Values by configuration item id.</summary>
        public abstract void ApplyConfiguration(IReadOnlyDictionary<string, DriverEntityValue> values);

        /// <summary>(controllerId, propertyId, value)</summary>
        public abstract event Action<string, string, DriverEntityValue> PropertyChanged;

        /// <summary>(controllerId, eventId)</summary>
        public abstract event Action<string, string> EventRaised;

        /// <summary>(controllerId)</summary>
        public abstract event Action<string> DefinitionChanged;

        public abstract void Dispose();
    }

    /// <summary>Dispatches the host's calls to the root entity and the children.</summary>
    public sealed class DispatchingDeviceController : DriverController
    {
        private readonly ConfigurableDriverEntity _root;
        private readonly DriverChildEntities _children;

        public DispatchingDeviceController(ConfigurableDriverEntity root, DriverControllerCreationArgs args)
        {
            _root = root;
            _children = args.Children;
            Attach(root.Entity, true);
            _children.Changed += Attach;
            foreach (ReflectedAttributeDriverEntity child in _children.ToList()) Attach(child, true);
        }

        public override event Action<string, string, DriverEntityValue> PropertyChanged;
        public override event Action<string, string> EventRaised;
        public override event Action<string> DefinitionChanged;

        public override IReadOnlyList<string> ControllerIds =>
            new[] { _root.ControllerId }.Concat(_children.ToList().Select(c => c.ControllerId)).ToList();

        public override IReadOnlyList<string> GetPropertyIds(string controllerId)
        {
            return Find(controllerId)?.PropertyIds ?? new string[0];
        }

        public override DriverEntityValue? GetPropertyValue(string controllerId, string propertyId)
        {
            return Find(controllerId)?.ReadProperty(propertyId);
        }

        public override DriverEntityCommandResult ExecuteCommand(string controllerId, string commandId,
            IDictionary<string, DriverEntityValue> arguments)
        {
            ReflectedAttributeDriverEntity entity = Find(controllerId);
            if (entity == null)
            {
                return new DriverEntityCommandResult(true, "Unknown entity '" + controllerId + "'.");
            }
            DriverEntityCommandResult result = null;
            CommandInstance.Run(entity.GetCommand, null, entity, commandId, arguments, r => result = r);
            return result;
        }

        public override void ApplyConfiguration(IReadOnlyDictionary<string, DriverEntityValue> values)
        {
            _root.ConfigurationController.Apply(values);
        }

        /// <summary>Disposes the root entity.</summary>
        public override void Dispose()
        {
            _children.Changed -= Attach;
            _root.Entity.Dispose();
        }

        private ReflectedAttributeDriverEntity Find(string controllerId)
        {
            return controllerId == _root.ControllerId
                ? _root.Entity
                : _children.ToList().Find(c => c.ControllerId == controllerId);
        }

        private void Attach(ReflectedAttributeDriverEntity entity, bool attach)
        {
            if (attach)
            {
                entity.PropertyChanged += OnPropertyChanged;
                entity.EventRaised += OnEventRaised;
                entity.DefinitionChanged += OnDefinitionChanged;
            }
            else
            {
                entity.PropertyChanged -= OnPropertyChanged;
                entity.EventRaised -= OnEventRaised;
                entity.DefinitionChanged -= OnDefinitionChanged;
            }
        }

        private void OnPropertyChanged(string controllerId, string propertyId, DriverEntityValue value)
        {
            PropertyChanged?.Invoke(controllerId, propertyId, value);
        }

        private void OnEventRaised(string controllerId, string eventId)
        {
            EventRaised?.Invoke(controllerId, eventId);
        }

        private void OnDefinitionChanged(string controllerId)
        {
            DefinitionChanged?.Invoke(controllerId);
        }
    }
}
