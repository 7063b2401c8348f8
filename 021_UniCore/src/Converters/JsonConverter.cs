using System;
using System.ComponentModel;
using System.Globalization;
using Newtonsoft.Json;

namespace Uni.Core.Converters
{
    /// <summary>
    /// A T stored as its JSON text.
    /// </summary>
    public class JsonConverter<T> : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) => sourceType == typeof(string);

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType) => destinationType == typeof(string);

        /// <summary>
        /// The value is cast to string, so input of any other type throws InvalidCastException.
        /// </summary>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) =>
            JsonConvert.DeserializeObject<T>((string)value);

        /// <summary>
        /// The destination type is ignored and the result is always JSON text. A null value becomes
        /// "null".
        /// </summary>
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) =>
            JsonConvert.SerializeObject(value);
    }
}
