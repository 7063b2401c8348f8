namespace Ralrelia.Guest.LayeringInfo.Framework.Views.Interfaces
{
  /// <summary>
  /// Marks a view model, so the view model installer registers it with its interceptors.
  /// </summary>
  public interface IViewModel
  {
  }
}
