/*
 * Turns strings of the form "layerId#revision" into ElasticLayerId values. Surrounding whitespace
 * and leading minus signs are allowed, so " 42#3 " becomes (42,3) and "-1#0" becomes (-1,0).
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Ralrelia.Guest.LayeringService.Services.Assignments.Layers
{
    public class ElasticLayerIdConverter : TypeConverter
    {
        private static readonly Regex Pattern = new Regex($@"^\s*(-?\d+){Regex.Escape(ElasticLayerId.Seperator)}(-?\d+)\s*$");

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
            => sourceType == typeof(string);

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (!(value is string stringValue))
            {
                // Only string input is accepted. Any other type of value throws here.
                throw new NotSupportedException();
            }

            var match = Pattern.Match(stringValue);
            if (!match.Success)
            {
                // Text missing the separator or containing other characters, such as "42.3" or
                // "42#3a", fails the match.
                throw new FormatException();
            }

            // The regex checks only for digits, not size, so a value too large for the target type
            // makes long.Parse or int.Parse throw OverflowException. For example, a revision of
            // "99999999999" throws.
            return new ElasticLayerId(long.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value));
        }
    }
}
