/*
 * Shared default width and height for buttons.
 */
namespace Ralrelia.Guest.LayeringInfo.Framework
{
  public static class StandardControlValues
  {
    public const double ButtonWidth = 75;
    public const double ButtonHeight = 23;
  }
}
