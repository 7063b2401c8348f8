using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using log4net;
using Microsoft.Win32;
using Uni.Core.Attributes;
using Uni.Core.Services.Win32Registry;

namespace Uni.Core.Registry
{
    /// <summary>
    /// Reads and writes the registry value behind a property, as its [RegistryValue],
    /// [DefaultValue] and [TypeConverter] say.
    /// </summary>
    internal static class RegistryValues
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static object Read(Interfaces.IRegKey key, string name, PropertyInfo property)
        {
            var attribute = property.Get<RegistryValueAttribute>();
            // The null default lets a missing value be told apart from a stored one.
            var raw = key.GetValue(name, null, attribute?.Options ?? RegistryValueOptions.None);
            if (raw == null)
            {
                return DefaultOf(property);
            }
            try
            {
                return Convert(raw, property);
            }
            catch (Exception e) when (attribute?.ConversionErrorBehavior != ConversionErrorBehavior.ThrowException)
            {
                Log.WarnFormat("Using the default of {0}\\{1}: {2}", key.Name, name, e.Message);
                return DefaultOf(property);
            }
        }

        /// <summary>
        /// A null value deletes the registry value.
        /// </summary>
        public static void Write(Interfaces.IRegKey key, string name, PropertyInfo property, object value)
        {
            if (value == null)
            {
                // With false, a value that is already missing is not an error.
                key.DeleteValue(name, false);
                return;
            }
            // A Nullable property is stored as its underlying type, e.g. an int? as an int.
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            var kind = property.Get<RegistryValueAttribute>()?.Kind ?? RegistryValueKind.Unknown;
            // Unknown means the attribute sets no kind, so the kind follows from the property
            // type.
            if (kind == RegistryValueKind.Unknown)
            {
                kind = KindOf(type);
            }
            var rawType = RawTypeOf(kind);
            var converter = ConverterOf(property);
            // A converter is used only when it can produce the raw type, e.g. BooleanConverterEx
            // gives 1 or 0 for a DWord. A bool otherwise goes as 1 or 0, so a String kind stores
            // "1" rather than "True".
            var raw = converter != null && converter.CanConvertTo(rawType)
                ? converter.ConvertTo(null, CultureInfo.InvariantCulture, value, rawType)
                : ChangeType(value is bool flag ? (flag ? 1 : 0) : value, rawType);
            key.SetValue(name, raw, kind);
        }

        public static object DefaultOf(PropertyInfo property)
        {
            var type = property.PropertyType;
            var value = property.Get<DefaultValueAttribute>()?.Value;
            // With no default, a non-Nullable value type gets its zero value (0, false). Reference
            // and Nullable types get null.
            if (value == null || type.IsInstanceOfType(value))
            {
                return value ?? (type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null);
            }
            // A default of another type is converted, e.g. [DefaultValue("00:05:00")] on a
            // TimeSpan.
            return Convert(value, property);
        }

        private static object Convert(object raw, PropertyInfo property)
        {
            var converter = ConverterOf(property);
            // The converter reads the raw value as stored, e.g. a DWord int for a bool.
            return converter != null
                ? converter.ConvertFrom(null, CultureInfo.InvariantCulture, raw)
                : ChangeType(raw, property.PropertyType);
        }

        /// <summary>
        /// Strings go through the type's own converter (a TimeSpan from "00:05:00"), numbers
        /// through Convert.
        /// </summary>
        private static object ChangeType(object value, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsInstanceOfType(value))
            {
                return value;
            }
            if (type == typeof(string))
            {
                // Converting with the invariant culture makes a double 1.5 give "1.5" under any
                // culture.
                return TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value);
            }
            if (value is string text)
            {
                return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
            }
            if (type.IsEnum)
            {
                // Integers become enum values without a check that a member defines them.
                return Enum.ToObject(type, value);
            }
            // An enum is taken as its Int64 number first. A number outside the target's range
            // throws OverflowException, e.g. a uint above int.MaxValue going to a DWord.
            return System.Convert.ChangeType(value is Enum ? System.Convert.ToInt64(value) : value, type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The property's [TypeConverter], given the property's type when it takes one.
        /// </summary>
        private static TypeConverter ConverterOf(PropertyInfo property)
        {
            var name = property.Get<TypeConverterAttribute>()?.ConverterTypeName;
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            // An unresolvable converter name throws instead of yielding null.
            var converterType = Type.GetType(name, true);
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            // A converter with a Type constructor, like EnumConverterEx, receives the property
            // type with any Nullable removed.
            return converterType.GetConstructor(new[] { typeof(Type) }) != null
                ? (TypeConverter)Activator.CreateInstance(converterType, type)
                : (TypeConverter)Activator.CreateInstance(converterType);
        }

        private static RegistryValueKind KindOf(Type type)
        {
            // 64-bit integers use QWord. Other integers, char, bool and enums use DWord. Double,
            // float and decimal fall through to String.
            if (type == typeof(long) || type == typeof(ulong))
            {
                return RegistryValueKind.QWord;
            }
            if (type.IsEnum || type == typeof(bool) || (type.IsPrimitive && type != typeof(double) && type != typeof(float)))
            {
                return RegistryValueKind.DWord;
            }
            if (type == typeof(string[]))
            {
                return RegistryValueKind.MultiString;
            }
            return type == typeof(byte[]) ? RegistryValueKind.Binary : RegistryValueKind.String;
        }

        private static Type RawTypeOf(RegistryValueKind kind)
        {
            // DWord is read and written as int and QWord as long. String, ExpandString and every
            // other kind use string.
            switch (kind)
            {
                case RegistryValueKind.DWord:
                    return typeof(int);
                case RegistryValueKind.QWord:
                    return typeof(long);
                case RegistryValueKind.MultiString:
                    return typeof(string[]);
                case RegistryValueKind.Binary:
                    return typeof(byte[]);
                default:
                    return typeof(string);
            }
        }
    }
}
