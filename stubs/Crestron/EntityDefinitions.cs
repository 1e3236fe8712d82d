// Stand-in for the Crestron driver SDK: definitions and metadata of properties, commands and
// events. The stand-in keeps none of it; the constructors only take what the driver passes.
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.EntityModel
{
    /// <summary>A label: one text, optionally with a second (translated) text.</summary>
    public sealed class DriverEntityLocalizedString
    {
        public DriverEntityLocalizedString(string text, string translated = null) { }
    }

    /// <summary>One choice of a value list.</summary>
    public sealed class DriverEntityAvailableValue
    {
        public DriverEntityAvailableValue(object value, DriverEntityLocalizedString label) { }
    }

    /// <summary>Range of a number.</summary>
    public sealed class DriverEntityValueRange
    {
        public DriverEntityValueRange(double min, double max, double step) { }
    }

    /// <summary>Type of a command parameter.</summary>
    public sealed class DriverEntityTypeDefinition
    {
        public DriverEntityTypeDefinition(DriverEntityValueType type, DriverEntityValue? defaultValue,
            DriverEntityAvailableValue[] availableValues = null) { }
    }

    /// <summary>Definition of a property added at run time.</summary>
    public sealed class DriverEntityPropertyDefinition
    {
        private DriverEntityPropertyDefinition() { }

        public static DriverEntityPropertyDefinition Create(DriverEntityValueType type, DriverEntityValue? defaultValue,
            DriverEntityLocalizedString displayName = null, DriverEntityAvailableValue[] availableValues = null,
            DriverEntityValueRange valueRange = null, string units = null)
        {
            return new DriverEntityPropertyDefinition();
        }
    }

    /// <summary>Metadata of a property added at run time.</summary>
    public sealed class DriverEntityPropertyMetadata
    {
        public DriverEntityPropertyMetadata(bool programmable, bool extensionUiProperty, bool hidden) { }
    }

    /// <summary>A command parameter.</summary>
    public sealed class DriverEntityParameterDefinition
    {
        public DriverEntityParameterDefinition(DriverEntityLocalizedString displayName,
            DriverEntityTypeDefinition entityType = null) { }
    }

    /// <summary>Definition of a command added at run time.</summary>
    public sealed class DriverEntityCommandDefinition
    {
        public DriverEntityCommandDefinition(IDictionary<string, DriverEntityParameterDefinition> parameters,
            DriverEntityTypeDefinition returnType, DriverEntityLocalizedString description,
            DriverEntityLocalizedString friendlyName) { }
    }

    /// <summary>Metadata of a command added at run time.</summary>
    public sealed class DriverEntityCommandMetadata
    {
        public DriverEntityCommandMetadata(bool programmable, bool hidden) { }
    }

    /// <summary>Definition of an event added at run time.</summary>
    public sealed class DriverEntityEventDefinition
    {
        public DriverEntityEventDefinition(IDictionary<string, DriverEntityPropertyDefinition> properties,
            DriverEntityLocalizedString friendlyName) { }
    }

    /// <summary>Metadata of an event added at run time.</summary>
    public sealed class DriverEntityEventMetadata
    {
        public DriverEntityEventMetadata(bool programmable) { }
    }
}
