/*
 * Creates root view models for a model type and view category, and is releasable through IRelease.
 */
using Uni.Core.Lifecycle;

namespace Ralrelia.Guest.LayeringInfo.Framework.Views.Interfaces
{
  public interface IRootViewModelFactory : IRelease
  {
    IRootViewModel<T> Create<T>(string viewCategory = null);
  }
}
