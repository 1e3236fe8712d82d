// Stand-in for the Crestron driver SDK: the attributes that ReflectedAttributeDriverEntity reads.
using System;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.SDK.EntityModel.Attributes
{
    /// <summary>Marks a class as a data type of the entity model.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class EntityDataTypeAttribute : Attribute
    {
        public string Id { get; set; }
    }

    /// <summary>Publishes a C# property as an entity property.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EntityPropertyAttribute : Attribute
    {
        public string Id { get; set; }
        public string FriendlyName { get; set; }
        public DriverEntityValueType Type { get; set; }
    }

    /// <summary>Metadata of an entity property.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EntityPropertyMetadataAttribute : Attribute
    {
        public bool ExtensionUiProperty { get; set; }
    }

    /// <summary>Publishes a method as an entity command.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class EntityCommandAttribute : Attribute
    {
        public string Id { get; set; }
        public string FriendlyName { get; set; }
    }

    /// <summary>Metadata of an entity command.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class EntityCommandMetadataAttribute : Attribute
    {
        public bool Programmable { get; set; }
    }

    /// <summary>Names a command parameter: the argument with this id reaches it.</summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class EntityParameterAttribute : Attribute
    {
        public string Id { get; set; }
        public DriverEntityValueType Type { get; set; }
    }
}
