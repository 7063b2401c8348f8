/*
 * Sizes its single child to a readable dialog width, first trying 260 dialog units and then
 * growing fractions of the available width until the child fits. The dialog-unit conversion uses
 * native dialog base units and the presentation source's device transform, both resolved through
 * DI when the panel initializes and released when it unloads.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Uni.Core.Adapters.ioc;
using Ralrelia.Guest.LayeringInfo.Framework.Services;

namespace Ralrelia.Guest.LayeringInfo.Views
{
  public class MessageWindowLayoutPanel : Panel
  {
    public const int DluWidth = 260;

    private readonly Lazy<double> _dluWidthInPixels;
    private IPresentationSourceService _presentationSource;
    private ILayerInfoNativeMethods _nativeMethods;

    public MessageWindowLayoutPanel()
    {
      _dluWidthInPixels = new Lazy<double>(() =>
      {
        // The low word of the dialog base units is the average character width in pixels, and one
        // horizontal dialog unit is a quarter of it: a base width of 8 gives 2 pixels per unit, so
        // 260 units are 520 pixels. Without native methods the result is 0.
        var dialogUnits = (_nativeMethods?.GetDialogBaseUnits() ?? 0) & 0x0000ffff;
        var avgCharWidthBaseUnitsPixelBaseUnits = dialogUnits / 4.0;
        return DluWidth * avgCharWidthBaseUnitsPixelBaseUnits;
      });
    }

    protected override void OnInitialized(EventArgs e)
    {
      if (!DesignerProperties.GetIsInDesignMode(this))
      {
        // Skipped in the designer, which leaves both fields null, so the dialog-unit width falls
        // back to 0.
        _nativeMethods = DI.Resolve<ILayerInfoNativeMethods>();
        _presentationSource = DI.Resolve<IPresentationSourceService>();
        Unloaded += OnUnloaded;
      }
      base.OnInitialized(e);
    }

    protected virtual void OnUnloaded(object sender, RoutedEventArgs routedEventArgs)
    {
      DI.Release(_presentationSource);
      DI.Release(_nativeMethods);
      Unloaded -= OnUnloaded;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
      var actualSize = Size.Empty;

      if (VisualChildrenCount == 1)
      {
        var child = GetVisualChild(0) as UIElement;
        if (child != null)
        {
          // The dialog-unit width is converted from device pixels to device-independent units;
          // with 800 available, the next tries are 500, 600 and 700. The first size that fits
          // inside the width and below the height wins, otherwise the last measurement is kept.
          var tryWidths = new[]
          {
            GetTransformFromDevice(child)?.Transform(new Point(_dluWidthInPixels.Value, 0)).X ?? 0,
            0.625 * availableSize.Width,
            0.75 * availableSize.Width,
            0.875 * availableSize.Width,
          };

          foreach (var tryWidth in tryWidths)
          {
            var trialSize = new Size(tryWidth, availableSize.Height);

            child.Measure(trialSize);

            actualSize = child.DesiredSize;

            if (actualSize.Width <= availableSize.Width && actualSize.Height < availableSize.Height)
            {
              break;
            }
          }
        }
      }

      // With no child or several children nothing is measured and Size.Empty is returned.
      return actualSize;
    }

    internal virtual Matrix? GetTransformFromDevice(UIElement visualChild)
    {
      return _presentationSource?.FromVisual(visualChild)?.CompositionTarget?.TransformFromDevice;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
      if (VisualChildrenCount == 1)
      {
        (GetVisualChild(0) as UIElement)
          ?.Arrange(new Rect(new Point(0, 0), finalSize));
      }
      return finalSize;
    }
  }
}
