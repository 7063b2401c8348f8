/*
 * Contract for a view that exposes a settable, strongly typed view model.
 */
using Ralrelia.Guest.LayeringInfo.Framework.Views.Interfaces;

namespace Ralrelia.Guest.LayeringInfo.Framework.Views
{
  public interface IWindowedView<TViewModel> where TViewModel : IViewModel
  {
    TViewModel ViewModel { get; set; }
  }
}
