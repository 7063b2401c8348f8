/*
 * Contract for finding the PresentationSource that hosts a visual.
 */
using System.Windows;
using System.Windows.Media;

namespace Ralrelia.Guest.LayeringInfo.Framework.Services
{
  public interface IPresentationSourceService
  {
    PresentationSource FromVisual(Visual visual);
  }
}
