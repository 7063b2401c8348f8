/*
 * Root view variant that also exposes a typed, settable view model.
 */
namespace Ralrelia.Guest.LayeringInfo.Framework.Views.Interfaces
{
  public interface IRootView<TViewModel> : IRootView where TViewModel : IViewModel
  {
    TViewModel ViewModel { get; set; }
  }
}
