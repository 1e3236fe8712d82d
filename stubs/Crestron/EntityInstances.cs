// Stand-in for the Crestron driver SDK: property, command and event instances, the UI
// definition and the UI's two ways in (extension:doCommand, extension:setPropertyValue).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>A readable property of an entity.</summary>
    public abstract class PropertyInstance
    {
        /// <summary>The current value read from <paramref name="instance"/> (the entity).</summary>
        public abstract DriverEntityValue? GetValue(object instance, object typeLookup);
    }

    /// <summary>Property whose value a delegate computes on every read.</summary>
    public sealed class DelegatePropertyInstance : PropertyInstance
    {
        private readonly Func<object, object, DriverEntityValue> _getter;

        public DelegatePropertyInstance(DriverEntityPropertyDefinition definition, DriverEntityPropertyMetadata metadata,
            Func<object, object, DriverEntityValue> getter)
        {
            _getter = getter;
        }

        public override DriverEntityValue? GetValue(object instance, object typeLookup)
        {
            return _getter(instance, typeLookup);
        }
    }

    /// <summary>The UI definition of an entity: the text of <c>definition.json</c>.</summary>
    public sealed class UiDefinitionProperty : PropertyInstance
    {
        private readonly string _text;

        private UiDefinitionProperty(string text)
        {
            _text = text;
        }

        /// <summary>Reads <c>directory/definition.json</c>; null when there is no such file.</summary>
        public static UiDefinitionProperty LoadFromDirectoryIfExists(string directory, DriverLogger logger)
        {
            string path = Path.Combine(directory, "definition.json");
            return File.Exists(path) ? new UiDefinitionProperty(File.ReadAllText(path)) : null;
        }

        public override DriverEntityValue? GetValue(object instance, object typeLookup)
        {
            return new DriverEntityValue(_text);
        }
    }

    /// <summary>A runnable command of an entity.</summary>
    public abstract class CommandInstance
    {
        /// <summary>Runs the command on <paramref name="instance"/> (the entity); the result goes
        /// to <paramref name="callback"/>.</summary>
        internal abstract void Execute(object instance, IDictionary<string, DriverEntityValue> arguments,
            Action<DriverEntityCommandResult> callback);

        /// <summary>Runs the command <paramref name="id"/>, or reports an error result when
        /// there is none.</summary>
        internal static void Run(Func<string, CommandInstance> getCommand, DriverLogger logger, object instance,
            string id, IDictionary<string, DriverEntityValue> arguments, Action<DriverEntityCommandResult> callback)
        {
            CommandInstance command = getCommand(id);
            if (command == null)
            {
                logger?.Error("Unknown command '" + id + "'.");
                callback(new DriverEntityCommandResult(true, "Unknown command '" + id + "'."));
                return;
            }
            command.Execute(instance, arguments, callback);
        }
    }

    /// <summary>What a <see cref="DelegateCommandInstance"/> runs.</summary>
    public delegate void DelegateCommandHandler(string commandId, object instance,
        IDictionary<string, DriverEntityValue> arguments, object typeLookup, Action<DriverEntityCommandResult> callback);

    /// <summary>Command run by a delegate, which calls the callback itself.</summary>
    public sealed class DelegateCommandInstance : CommandInstance
    {
        private readonly string _id;
        private readonly DelegateCommandHandler _handler;

        public DelegateCommandInstance(string id, DriverEntityCommandDefinition definition,
            DriverEntityCommandMetadata metadata, DelegateCommandHandler handler, string[] parameterIds = null)
        {
            _id = id;
            _handler = handler;
        }

        internal override void Execute(object instance, IDictionary<string, DriverEntityValue> arguments,
            Action<DriverEntityCommandResult> callback)
        {
            _handler(_id, instance, arguments, null, callback);
        }
    }

    /// <summary>Event the driver raises itself; it reaches the host once added to an entity.</summary>
    public sealed class ManuallyRaisedEventInstance
    {
        public ManuallyRaisedEventInstance(string id, DriverEntityEventDefinition definition,
            DriverEntityEventMetadata metadata) { }

        /// <summary>Set by the entity while the event is added; null after RemoveEvent.</summary>
        internal Action Raised;

        /// <summary>Tells the host that the event happened (the property values are not kept).</summary>
        public void RaiseEvent(IDictionary<string, DriverEntityValue> propertyValues)
        {
            Raised?.Invoke();
        }
    }

    /// <summary>A UI way in: finds the entity's commands through its GetCommand.</summary>
    public abstract class ExtensionExecutor : CommandInstance
    {
        protected readonly Func<string, CommandInstance> _getCommand;
        protected readonly DriverLogger _logger;

        protected ExtensionExecutor(Func<string, CommandInstance> getCommand, DriverLogger logger)
        {
            _getCommand = getCommand;
            _logger = logger;
        }
    }

    /// <summary>Command <c>extension:doCommand</c>: runs the command named by the argument
    /// <c>command</c> with the remaining arguments.</summary>
    public sealed class ExtensionDoCommandExecutor : ExtensionExecutor
    {
        public ExtensionDoCommandExecutor(Func<string, CommandInstance> getCommand, DriverLogger logger)
            : base(getCommand, logger)
        {
        }

        internal override void Execute(object instance, IDictionary<string, DriverEntityValue> arguments,
            Action<DriverEntityCommandResult> callback)
        {
            var rest = arguments.Where(a => a.Key != "command").ToDictionary(a => a.Key, a => a.Value);
            Run(_getCommand, _logger, instance, arguments["command"].GetValue<string>(), rest, callback);
        }
    }

    /// <summary>Command <c>extension:setPropertyValue</c>: property <c>propertyId</c> is set by
    /// running command <c>set</c> + propertyId (first letter upper-cased) with <c>value</c>.</summary>
    public sealed class ExtensionSetPropertyValueExecutor : ExtensionExecutor
    {
        public ExtensionSetPropertyValueExecutor(Func<string, CommandInstance> getCommand, DriverLogger logger)
            : base(getCommand, logger)
        {
        }

        internal override void Execute(object instance, IDictionary<string, DriverEntityValue> arguments,
            Action<DriverEntityCommandResult> callback)
        {
            // isOn -> setIsOn
            string propertyId = arguments["propertyId"].GetValue<string>();
            var args = new Dictionary<string, DriverEntityValue> { ["value"] = arguments["value"] };
            Run(_getCommand, _logger, instance, "set" + char.ToUpperInvariant(propertyId[0]) + propertyId.Substring(1),
                args, callback);
        }
    }
}
