/*
 * Contract for placing text on the clipboard.
 */
namespace Ralrelia.Guest.LayeringInfo.Framework.Services
{
  public interface IClipboardService
  {
    void SetText(string text);
  }
}
