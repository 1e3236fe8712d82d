// Stand-in for the Crestron driver SDK: the values that pass between the host and the entities.
using System;

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    /// <summary>Declared type of a property or command parameter.</summary>
    public enum DriverEntityValueType
    {
        Boolean,
        Number,
        UnsignedShort,
        String
    }

    /// <summary>One value: a string, a bool, a double or any other object (e.g. an array of
    /// data types).</summary>
    public struct DriverEntityValue
    {
        private readonly object _value;

        /// <summary>A number; integers arrive here as doubles.</summary>
        public DriverEntityValue(double value)
        {
            _value = value;
        }

        /// <summary>A string, a bool or any other object.</summary>
        public DriverEntityValue(object value)
        {
            _value = value;
        }

        /// <summary>The value when it is a <typeparamref name="T"/>; there is no conversion, so
        /// GetValue&lt;long&gt;() on a double throws.</summary>
        public T GetValue<T>()
        {
            if (_value is T value)
            {
                return value;
            }
            throw new InvalidCastException("The value (" + (_value == null ? "null" : _value.GetType().Name) +
                                           ") is not a " + typeof(T).Name + ".");
        }
    }

    /// <summary>What a command delivers to its callback.</summary>
    public sealed class DriverEntityCommandResult
    {
        public DriverEntityCommandResult(bool isError, string message)
        {
            IsError = isError;
            Message = message;
        }

        /// <summary>true when the command failed or does not exist.</summary>
        public bool IsError { get; }

        /// <summary>Why it failed; null on success.</summary>
        public string Message { get; }
    }
}
