/*
 * Root view model that is initialized with its model and the view showing it.
 */
namespace Ralrelia.Guest.LayeringInfo.Framework.Views.Interfaces
{
  public interface IRootViewModel<in TModel> : IViewModel
  {
    void Initialize(TModel model, IRootView view);
  }
}
