/*
 * Contract for turning a native icon handle into a WPF BitmapSource, using the given source
 * rectangle and size options.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Ralrelia.Guest.LayeringInfo.Framework.Services
{
  public interface IImagingService
  {
    BitmapSource CreateBitmapSourceFromHIcon(IntPtr icon, Int32Rect sourceRect, BitmapSizeOptions sizeOptions);
  }
}
