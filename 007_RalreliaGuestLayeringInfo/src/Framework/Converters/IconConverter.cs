/*
 * Converts a System.Drawing Icon into a WPF BitmapSource for one-way bindings. For each conversion
 * it resolves the imaging service from the container and releases it when the scope ends.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;

using Uni.Core.Adapters.ioc;
using Uni.Core.Base;

using Ralrelia.Guest.LayeringInfo.Framework.Services;

namespace Ralrelia.Guest.LayeringInfo.Framework.Converters
{
    public class IconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var icon = value as Icon;

            // The value must be an Icon, and the target must accept a BitmapSource, as ImageSource
            // or object do. A string target or a non-Icon value gives null.
            if (icon == null || !targetType.IsAssignableFrom(typeof(BitmapSource)))
            {
                return null;
            }

            // ScopedAction pairs the resolved service with DI.Release, and the using disposes that
            // scope after the bitmap has been created.
            using (var imaging = ScopedAction.Create(DI.Resolve<IImagingService>(), DI.Release))
            {
                return imaging.Value.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The conversion is one-way. An image cannot be turned back into an Icon.
            throw new NotSupportedException();
        }
    }
}
