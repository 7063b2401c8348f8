/*
 * Creates a root view for a view model and an optional category, and is releasable through
 * IRelease.
 */
using Uni.Core.Lifecycle;

namespace Ralrelia.Guest.LayeringInfo.Framework.Views.Interfaces
{
  public interface IViewFactory : IRelease
  {
    IRootView Create(object viewModel, string viewCategory = null);
  }
}
