// Stand-in for the Crestron driver SDK: the entity base class, which publishes the attributed
// members of its subclass and the properties, commands and events added at run time.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace Crestron.DeviceDrivers.SDK
{
    /// <summary>An entity (one tile or the platform) of the driver. Its [EntityProperty] and
    /// [EntityCommand] members are found by reflection; Add* adds more. The instance passed to
    /// Add* is the entity itself, which is what the stand-in hands to the property or command.</summary>
    public abstract class ReflectedAttributeDriverEntity : IDisposable
    {
        private readonly Dictionary<string, PropertyInstance> _properties = new Dictionary<string, PropertyInstance>();
        private readonly Dictionary<string, CommandInstance> _commands = new Dictionary<string, CommandInstance>();
        private readonly Dictionary<string, ManuallyRaisedEventInstance> _events = new Dictionary<string, ManuallyRaisedEventInstance>();

        protected ReflectedAttributeDriverEntity(string controllerId)
        {
            ControllerId = controllerId;
            foreach (PropertyInfo property in GetType().GetProperties())
            {
                var attribute = property.GetCustomAttribute<EntityPropertyAttribute>();
                if (attribute != null) _properties[attribute.Id] = new ReflectedProperty(property);
            }
            foreach (MethodInfo method in GetType().GetMethods())
            {
                var attribute = method.GetCustomAttribute<EntityCommandAttribute>();
                if (attribute != null) _commands[attribute.Id] = new ReflectedCommand(method);
            }
        }

        /// <summary>Id of the entity for the host.</summary>
        public string ControllerId { get; }

        /// <summary>Held while events are removed and added.</summary>
        protected EntityDefinitionLock DefinitionLock { get; } = new EntityDefinitionLock();

        internal event Action<string, string, DriverEntityValue> PropertyChanged;
        internal event Action<string, string> EventRaised;
        internal event Action<string> DefinitionChanged;

        internal IReadOnlyList<string> PropertyIds => _properties.Keys.ToList();

        protected void AddProperty(object instance, string id, PropertyInstance property)
        {
            _properties[id] = property;
        }

        protected void AddCommand(object instance, string id, CommandInstance command)
        {
            _commands[id] = command;
        }

        protected void AddEvent(object instance, string id, ManuallyRaisedEventInstance evt)
        {
            _events[id] = evt;
            evt.Raised = () => EventRaised?.Invoke(ControllerId, id);
        }

        protected void RemoveEvent(string id)
        {
            if (_events.TryGetValue(id, out var evt))
            {
                evt.Raised = null;
                _events.Remove(id);
            }
        }

        /// <summary>The command with this id (reflected or added); null when there is none.</summary>
        public CommandInstance GetCommand(string id)
        {
            return _commands.TryGetValue(id, out var command) ? command : null;
        }

        internal DriverEntityValue? ReadProperty(string id)
        {
            return _properties.TryGetValue(id, out var property) ? property.GetValue(this, null) : null;
        }

        /// <summary>Tells the host the new value of a property.</summary>
        protected void NotifyPropertyChanged(string id, DriverEntityValue value)
        {
            PropertyChanged?.Invoke(ControllerId, id, value);
        }

        /// <summary>Tells the host that the properties, commands or events changed.</summary>
        protected void RaiseDefinitionChangedEvent()
        {
            DefinitionChanged?.Invoke(ControllerId);
        }

        public virtual void Dispose()
        {
        }

        private sealed class ReflectedProperty : PropertyInstance
        {
            private readonly PropertyInfo _property;

            public ReflectedProperty(PropertyInfo property)
            {
                _property = property;
            }

            public override DriverEntityValue? GetValue(object instance, object typeLookup)
            {
                return new DriverEntityValue(_property.GetValue(instance));
            }
        }

        private sealed class ReflectedCommand : CommandInstance
        {
            private readonly MethodInfo _method;

            public ReflectedCommand(MethodInfo method)
            {
                _method = method;
            }

            internal override void Execute(object instance, IDictionary<string, DriverEntityValue> arguments,
                Action<DriverEntityCommandResult> callback)
            {
                // Each argument is converted to its parameter's type, e.g. "50" or 50.0 for a double
                // (declared Number/UnsignedShort), "true" for a bool (Boolean), 5.0 for a string.
                ParameterInfo[] parameters = _method.GetParameters();
                var values = new object[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                {
                    string id = parameters[i].GetCustomAttribute<EntityParameterAttribute>().Id;
                    values[i] = Convert.ChangeType(arguments[id].GetValue<object>(), parameters[i].ParameterType,
                        CultureInfo.InvariantCulture);
                }
                _method.Invoke(instance, BindingFlags.DoNotWrapExceptions, null, values, null);
                callback(new DriverEntityCommandResult(false, null));
            }
        }
    }

    /// <summary>The definition lock of an entity.</summary>
    public sealed class EntityDefinitionLock
    {
        private readonly object _gate = new object();

        /// <summary>Takes the lock; disposing the result releases it.</summary>
        public IDisposable Enter()
        {
            Monitor.Enter(_gate);
            return new Releaser(_gate);
        }

        private sealed class Releaser : IDisposable
        {
            private readonly object _gate;

            public Releaser(object gate)
            {
                _gate = gate;
            }

            public void Dispose()
            {
                Monitor.Exit(_gate);
            }
        }
    }
}
