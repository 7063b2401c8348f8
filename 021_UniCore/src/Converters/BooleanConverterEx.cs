using System;
using System.ComponentModel;
using System.Globalization;

namespace Uni.Core.Converters
{
    /// <summary>
    /// A boolean from a number (non-zero is true) or from true/false, yes/no, on/off, 1/0 in any
    /// case; written back as 1 or 0.
    /// </summary>
    public class BooleanConverterEx : BooleanConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) =>
            sourceType == typeof(int) || sourceType == typeof(long) || base.CanConvertFrom(context, sourceType);

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType) =>
            destinationType == typeof(int) || base.CanConvertTo(context, destinationType);

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            switch (value)
            {
                case int number:
                    return number != 0;
                case long number:
                    return number != 0;
                case string text:
                    // Trimming and lower-casing with the invariant culture make " Yes ", "ON" and
                    // "1" all match, whatever the current culture.
                    switch (text.Trim().ToLowerInvariant())
                    {
                        case "true":
                        case "yes":
                        case "on":
                        case "1":
                            return true;
                        case "false":
                        case "no":
                        case "off":
                        case "0":
                            return false;
                    }
                    // Any other text, including an empty string, throws here and never reaches the
                    // base converter.
                    throw new FormatException($"'{text}' is not a boolean.");
                default:
                    // Other inputs, such as a bool, are handled by BooleanConverter.
                    return base.ConvertFrom(context, culture, value);
            }
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            // Only a bool going to int becomes 1 or 0. Every other target goes to the base
            // converter.
            return destinationType == typeof(int) && value is bool flag ? (flag ? 1 : 0) : base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
