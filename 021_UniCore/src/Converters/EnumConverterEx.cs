using System;
using System.ComponentModel;
using System.Globalization;

namespace Uni.Core.Converters
{
    /// <summary>
    /// An enum from its number or from its name in any case; written back as its number.
    /// </summary>
    public class EnumConverterEx : EnumConverter
    {
        public EnumConverterEx(Type type)
            : base(type)
        {
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) =>
            sourceType == typeof(int) || sourceType == typeof(long) || base.CanConvertFrom(context, sourceType);

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType) =>
            destinationType == typeof(int) || base.CanConvertTo(context, destinationType);

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            switch (value)
            {
                case int _:
                case long _:
                    return Enum.ToObject(EnumType, value);
                // A numeric string is read as a number before any name lookup, so "2" gives the
                // member with value 2. Enum.ToObject also keeps numbers that no member defines.
                case string text when long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number):
                    return Enum.ToObject(EnumType, number);
                case string text:
                    // Names match without regard to case. Enum.Parse throws for an unknown name.
                    return Enum.Parse(EnumType, text.Trim(), true);
                default:
                    return base.ConvertFrom(context, culture, value);
            }
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            // Convert.ToInt32 throws OverflowException for an enum value outside the int range.
            return destinationType == typeof(int) && value is Enum ? Convert.ToInt32(value) : base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
