/*
 * Shows a view for a model, either modally with a nullable result or asynchronously. The owner and
 * view category are optional.
 */
using System.Threading.Tasks;

namespace Ralrelia.Guest.LayeringInfo.Framework.Views.Interfaces
{
  public interface IViewManager
  {
    bool? Show<T>(T model, IRootView owner = null, string viewCategory = null);
    Task ShowAsync<T>(T model, IRootView owner = null, string viewCategory = null);
  }
}
