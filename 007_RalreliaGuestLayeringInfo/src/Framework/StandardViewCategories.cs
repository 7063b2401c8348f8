/*
 * Named view category strings. Default is null, matching the null default viewCategory parameters
 * of the view factories and the view manager.
 */
namespace Ralrelia.Guest.LayeringInfo.Framework
{
  public static class StandardViewCategories
  {
    public const string Default = null;
    public const string Summary = "Summary";
    public const string Detail = "Detail";
    public const string Edit = "Edit";
  }
}
