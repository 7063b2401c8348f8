/*
 * Multiplies a bound number by a factor given as the converter parameter, and divides by the same
 * factor on the way back. The shared Instance lets XAML use the converter through x:Static without
 * declaring a resource. When no parameter is given, values pass through unchanged in both
 * directions.
 */
using System;
using System.Windows.Data;

namespace Ralrelia.Guest.LayeringInfo.Framework.Converters
{
    public class ScaleConverter : IValueConverter
    {
        public static ScaleConverter Instance { get; } = new ScaleConverter();

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (parameter == null)
            {
                return value;
            }

            if (value == null)
            {
                return null;
            }

            // The value is read with the current culture, but the parameter is read with the
            // invariant culture, so a XAML literal such as "0.5" parses the same in every locale.
            var number = System.Convert.ToDouble(value);
            var scale = System.Convert.ToDouble(parameter, System.Globalization.CultureInfo.InvariantCulture);

            // Example: value 200 with parameter "0.5" gives 100.0. For an int target, ChangeType
            // rounds, so 3 × 0.5 = 1.5 becomes 2.
            return System.Convert.ChangeType(number * scale, targetType);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (parameter == null)
            {
                return value;
            }

            if (value == null)
            {
                return null;
            }

            var number = System.Convert.ToDouble(value);
            var scale = System.Convert.ToDouble(parameter, System.Globalization.CultureInfo.InvariantCulture);

            // This inverts Convert: 100 with parameter "0.5" becomes 200 before being changed to
            // the target type.
            return System.Convert.ChangeType(number / scale, targetType);
        }
    }
}
