/*
 * Connects a Shelly driver to the Crestron device-driver SDK. The entry point loads resources from
 * an embedded manifest, creates the platform driver and wraps it in a dispatching controller. The
 * helper classes build properties, commands and events backed by delegates, so values are fetched
 * through getters when read rather than stored. They also decode loosely typed submitted values.
 * SettingsStore saves the device list in a key-value store whose keys are limited in length: it
 * hashes the instance id into a short prefix, splits the Base64 text into chunks, and writes the
 * count key after the chunks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using EvvoNia.Crestron.Licensing;
using EvvoNia.Shelly.Core;

namespace EvvoNia.Shelly.CrestronDriver
{
    /// <summary>
    /// Immutable platform entity: all five properties are set once in the constructor and have
    /// private setters, so they cannot change after construction.
    /// </summary>
    [EntityDataType(Id = "platform:ManagedDevice")]
    public sealed class PlatformManagedDevice
    {
        public PlatformManagedDevice(DeviceUxCategory uxCategory, string name, string manufacturer,
            string model, string serialNumber)
        {
            UxCategory = uxCategory;
            Name = name;
            Manufacturer = manufacturer;
            Model = model;
            SerialNumber = serialNumber;
        }

        [EntityProperty]
        public DeviceUxCategory UxCategory { get; private set; }

        [EntityProperty]
        public string Name { get; private set; }

        [EntityProperty]
        public string Manufacturer { get; private set; }

        [EntityProperty]
        public string Model { get; private set; }

        [EntityProperty]
        public string SerialNumber { get; private set; }
    }

    /// <summary>
    /// Registers one string property per catalog label whose text is resolved through the
    /// current strings.
    /// </summary>
    internal static class LabelProperties
    {
        /// <summary>
        /// The getter calls strings() every time the property is read, not once at registration, so
        /// a swapped Strings instance shows through without re-registering. Each property captures
        /// its own labelId because a foreach variable is fresh on every iteration.
        /// </summary>
        public static void Register(Action<string, PropertyInstance> addProperty, Func<Strings> strings)
        {
            var meta = new DriverEntityPropertyMetadata(false, true, false);
            foreach (var labelId in Strings.LabelIds)
            {
                var def = DriverEntityPropertyDefinition.Create(DriverEntityValueType.String, default);
                addProperty(labelId, new DelegatePropertyInstance(def, meta, (instance, _) =>
                    new DriverEntityValue(strings().Label(labelId))));
            }
        }

        /// <summary>
        /// Re-publishes the label properties with the current text.
        /// </summary>
        public static void NotifyAll(Action<string, DriverEntityValue> notify, Strings strings)
        {
            // Takes a Strings value rather than a factory and pushes every label id again. It uses
            // the same id list as Register, so each notification matches a registered property.
            foreach (var id in Strings.LabelIds)
                notify(id, new DriverEntityValue(strings.Label(id)));
        }
    }

    /// <summary>
    /// Decodes the values submitted to configuration settings.
    /// </summary>
    internal static class ConfigValues
    {
        /// <summary>
        /// Tries a string first, then a number formatted with the invariant culture (2.5 becomes
        /// "2.5"). A value of any other type returns null, because each type mismatch thrown by
        /// GetValue is swallowed.
        /// </summary>
        public static string ReadString(DriverEntityValue value)
        {
            try { return value.GetValue<string>(); } catch { }
            try { return Convert.ToString(value.GetValue<double>(), CultureInfo.InvariantCulture); } catch { return null; }
        }

        /// <summary>
        /// Tries three forms in order: long, then double, then string. A long is cast unchecked, so
        /// values outside the int range wrap. A double goes through Math.Round, which rounds halves
        /// to even (2.5 gives 2, 3.5 gives 4). A string must be a plain integer ("42" gives 42,
        /// "4.2" gives fallback).
        /// </summary>
        public static int ReadInt(DriverEntityValue value, int fallback)
        {
            try { return (int)value.GetValue<long>(); } catch { }
            try { return (int)Math.Round(value.GetValue<double>()); } catch { }
            try
            {
                return int.TryParse(value.GetValue<string>(), NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out var parsed) ? parsed : fallback;
            }
            catch { return fallback; }
        }
    }

    internal static class DynamicDefinitions
    {
        /// <summary>
        /// One metadata instance shared by every dynamic property built below.
        /// </summary>
        public static readonly DriverEntityPropertyMetadata UiMetadata =
            new DriverEntityPropertyMetadata(false, true, false);

        /// <summary>
        /// Each option key becomes the stored value, and its value is used as both localized texts.
        /// A null from the getter is published as an empty string.
        /// </summary>
        public static PropertyInstance Selector(string name,
            IEnumerable<KeyValuePair<string, string>> options, Func<object, string> getter)
        {
            var available = options.Select(o => new DriverEntityAvailableValue(o.Key,
                new DriverEntityLocalizedString(o.Value, o.Value))).ToArray();
            var def = DriverEntityPropertyDefinition.Create(DriverEntityValueType.String, default,
                displayName: new DriverEntityLocalizedString(name), availableValues: available);
            return new DelegatePropertyInstance(def, UiMetadata, (instance, _) =>
                new DriverEntityValue(getter(instance) ?? string.Empty));
        }

        /// <summary>
        /// Declares the range, step and units on the definition. The getter runs on every read, so
        /// the published number reflects the current state of the instance.
        /// </summary>
        public static PropertyInstance Number(string name, double min, double max, double step,
            string units, Func<object, double> getter)
        {
            var def = DriverEntityPropertyDefinition.Create(DriverEntityValueType.Number, default,
                displayName: new DriverEntityLocalizedString(name),
                valueRange: new DriverEntityValueRange(min, max, step), units: units);
            return new DelegatePropertyInstance(def, UiMetadata, (instance, _) =>
                new DriverEntityValue(getter(instance)));
        }

        /// <summary>
        /// Like Selector and Number, a null text becomes an empty string, so the property value is
        /// never null.
        /// </summary>
        public static PropertyInstance Text(Func<object, string> getter)
        {
            var def = DriverEntityPropertyDefinition.Create(DriverEntityValueType.String, default);
            return new DelegatePropertyInstance(def, UiMetadata, (instance, _) =>
                new DriverEntityValue(getter(instance) ?? string.Empty));
        }

        public static PropertyInstance Flag(Func<object, bool> getter)
        {
            var def = DriverEntityPropertyDefinition.Create(DriverEntityValueType.Boolean, default);
            return new DelegatePropertyInstance(def, UiMetadata, (instance, _) =>
                new DriverEntityValue(getter(instance)));
        }

        /// <summary>
        /// The command takes no parameters. The callback runs only after action returns, so if
        /// action throws, no result is reported.
        /// </summary>
        public static CommandInstance Command(string id, string friendlyName, bool programmable, Action action)
        {
            var definition = new DriverEntityCommandDefinition(
                new Dictionary<string, DriverEntityParameterDefinition>(), null, null,
                new DriverEntityLocalizedString(friendlyName));
            return new DelegateCommandInstance(id, definition, new DriverEntityCommandMetadata(programmable, false),
                (commandId, instance, args, typeLookup, callback) =>
                {
                    action();
                    callback(new DriverEntityCommandResult(false, null));
                });
        }

        /// <summary>
        /// Command offering a choice of predefined values - the selected value reaches the
        /// callback as the "value" argument.
        /// </summary>
        public static CommandInstance ChoiceCommand(string id, string friendlyName, string parameterName,
            IEnumerable<KeyValuePair<string, string>> options, Action<string> action)
        {
            var available = options.Select(o => new DriverEntityAvailableValue(o.Key,
                new DriverEntityLocalizedString(o.Value, o.Value))).ToArray();
            var typeDef = new DriverEntityTypeDefinition(DriverEntityValueType.String, default,
                availableValues: available);
            var definition = new DriverEntityCommandDefinition(new Dictionary<string, DriverEntityParameterDefinition>
                {
                    ["value"] = new DriverEntityParameterDefinition(new DriverEntityLocalizedString(parameterName),
                        entityType: typeDef)
                }, null, null, new DriverEntityLocalizedString(friendlyName));
            return new DelegateCommandInstance(id, definition, new DriverEntityCommandMetadata(true, false),
                (commandId, instance, args, typeLookup, callback) =>
                {
                    // If args is missing, has no "value" key, or holds a value ReadString cannot
                    // decode, action receives null and must handle it.
                    var value = args != null && args.TryGetValue("value", out var v) ? ConfigValues.ReadString(v) : null;
                    action(value);
                    callback(new DriverEntityCommandResult(false, null));
                }, new[] { "value" });
        }

        /// <summary>
        /// Value setter command; the requested value arrives as the "value" command argument.
        /// </summary>
        public static CommandInstance Setter(string id, Action<string> action)
        {
            var definition = new DriverEntityCommandDefinition(new Dictionary<string, DriverEntityParameterDefinition>
                {
                    ["value"] = new DriverEntityParameterDefinition(new DriverEntityLocalizedString("value"),
                        entityType: new DriverEntityTypeDefinition(DriverEntityValueType.String, default))
                }, null, null, new DriverEntityLocalizedString(id));
            // Unlike ChoiceCommand, this command is built with a false first metadata flag, and
            // its display name is the raw id.
            return new DelegateCommandInstance(id, definition, new DriverEntityCommandMetadata(false, false),
                (commandId, instance, args, typeLookup, callback) =>
                {
                    var value = args != null && args.TryGetValue("value", out var v) ? ConfigValues.ReadString(v) : null;
                    action(value);
                    callback(new DriverEntityCommandResult(false, null));
                }, new[] { "value" });
        }

        /// <summary>
        /// The event has no payload properties and is raised only when the caller triggers it.
        /// </summary>
        public static ManuallyRaisedEventInstance Event(string id, string friendlyName)
        {
            return new ManuallyRaisedEventInstance(id,
                new DriverEntityEventDefinition(new Dictionary<string, DriverEntityPropertyDefinition>(),
                    new DriverEntityLocalizedString(friendlyName)), new DriverEntityEventMetadata(true));
        }
    }

    /// <summary>
    /// Entry point of the driver package, creating the platform driver and its controller.
    /// </summary>
    public sealed class ShellyEntryPoint : DriverAssemblyEntryPoint
    {
        /// <summary>
        /// Must match the manifest resource name embedded in this assembly, because
        /// DriverImplementationResources looks it up by this name together with this type.
        /// </summary>
        internal const string ManifestResourceName =
            "EvvoNia.Shelly.CrestronDriver.DorreNex.json";

        /// <summary>
        /// Resources are built first because the driver's constructor needs them. The configurable
        /// entity is then keyed by the driver's ControllerId and uses the driver's configuration
        /// controller.
        /// </summary>
        public override DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args)
        {
            var resources = DriverImplementationResources.FromCreationArgs(args,
                typeof(ShellyEntryPoint), ManifestResourceName);
            var driver = new ShellyPlatformDriver(args, resources);
            return new DispatchingDeviceController(
                new ConfigurableDriverEntity(driver.ControllerId, driver, driver.ConfigurationController),
                args);
        }
    }

    /// <summary>
    /// Persistence of the configuration lists in the platform storage. Keys are limited to
    /// 32 characters, so the instance id is hashed and each Base64 string is split into chunks
    /// under short keys.
    /// </summary>
    internal sealed class SettingsStore
    {
        /// <summary>
        /// Limit on store key length. LongestKey lets callers check chunk keys against it.
        /// </summary>
        public const int MaxKeyLength = 32;
        /// <summary>
        /// Number of Base64 characters stored under each chunk key.
        /// </summary>
        private const int PartSize = 1000;

        private readonly ILicenseStore _store;
        private readonly string _prefix;
        private readonly Action<string> _log;

        public SettingsStore(ILicenseStore store, string instanceId, Action<string> log)
        {
            _store = store;
            // The prefix is "ZS", 8 hex characters and "_", 11 characters in all. So "devices_n"
            // gives a 20-character key.
            _prefix = "ZS" + ShortHash(instanceId) + "_";
            _log = log;
        }

        public List<ShellyDevice> LoadDevices()
        {
            // When nothing is stored or reading fails, Get returns null, and that null is passed
            // straight to ListFromJson.
            return ShellyDevice.ListFromJson(Get("devices"));
        }

        public void SaveDevices(IEnumerable<ShellyDevice> devices)
        {
            Set("devices", ShellyDevice.ListToJson(devices));
        }

        private string Get(string name)
        {
            try
            {
                // The count key is read first and gates the whole read. A count that is missing,
                // not numeric or not above zero returns null, the same result as a value cleared
                // by Set.
                var countText = _store.Get(_prefix + name + "_n");
                int count;
                if (string.IsNullOrEmpty(countText) ||
                    !int.TryParse(countText, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) ||
                    count <= 0)
                {
                    return null;
                }
                var sb = new System.Text.StringBuilder();
                for (var i = 0; i < count; i++)
                {
                    var part = _store.Get(_prefix + name + "_" + i.ToString(CultureInfo.InvariantCulture));
                    // A missing chunk returns null instead of partly joined text.
                    if (part == null) return null;
                    sb.Append(part);
                }
                // The chunks are joined before decoding, because a chunk boundary can fall in the
                // middle of a Base64 group. Invalid Base64 throws, and the exception is logged and
                // returns null.
                return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(sb.ToString()));
            }
            catch (Exception ex)
            {
                if (_log != null) _log("Leitura de '" + name + "' falhou: " + ex.Message);
                return null;
            }
        }

        private void Set(string name, string value)
        {
            try
            {
                // A null or empty value stores only a count of "0". Any older chunks stay in the
                // store, but Get never reads them because the count gates reads.
                if (string.IsNullOrEmpty(value))
                {
                    _store.Set(_prefix + name + "_n", "0");
                    return;
                }
                var text = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value));
                // Ceiling division: 2500 characters give (2500 + 999) / 1000 = 3 chunks of 1000,
                // 1000 and 500.
                var count = (text.Length + PartSize - 1) / PartSize;
                // Writing the count after the chunks means a reader never sees a count larger than
                // the chunks already written. When the new count is smaller, the extra old chunks
                // remain but are ignored.
                for (var i = 0; i < count; i++)
                {
                    _store.Set(_prefix + name + "_" + i.ToString(CultureInfo.InvariantCulture),
                        text.Substring(i * PartSize, Math.Min(PartSize, text.Length - i * PartSize)));
                }
                // The count is written last
                _store.Set(_prefix + name + "_n", count.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, and the caller gets no signal. If a chunk write
                // fails, the count key keeps its previous value while some chunks may already be
                // overwritten.
                if (_log != null) _log("Gravacao de '" + name + "' falhou: " + ex.Message);
            }
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the id with SHA-1, treating a null id as empty. It keeps the
        /// first 4 digest bytes as lowercase hex, so bytes 0A-1B-2C-3D become "0a1b2c3d".
        /// </summary>
        private static string ShortHash(string id)
        {
            using (var sha = System.Security.Cryptography.SHA1.Create())
            {
                var digest = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(id ?? string.Empty));
                return BitConverter.ToString(digest, 0, 4).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// The highest chunk index is parts - 1, or 0 when parts is 0. For 12 parts the key ends in
        /// "_11", giving 11 + 7 + 1 + 2 = 21 characters.
        /// </summary>
        internal int LongestKey(int parts)
        {
            // Length of the longest chunk key, to check against the 32-character limit
            return (_prefix + "devices" + "_" + Math.Max(parts - 1, 0).ToString(CultureInfo.InvariantCulture)).Length;
        }
    }
}
