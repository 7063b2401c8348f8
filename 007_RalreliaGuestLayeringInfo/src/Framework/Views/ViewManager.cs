/*
 * Builds a view model and its view from the container for a given model, initializes them, shows
 * the view modally or modelessly, and releases both afterwards. CreateView ties the two lifetimes
 * together: disposing the scope it returns releases the view through the view factory and then the
 * view model through its own factory. The optional category is passed to both factories unchanged.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Windows;

using Castle.Core.Interceptor;
using Castle.DynamicProxy;

using Uni.Core.Adapters.ioc.Castle;
using Uni.Core.Adapters.ioc.Castle.Extensions;
using Uni.Core.Base;
using Uni.Core.Base.Extensions;

using Ralrelia.Guest.LayeringInfo.Framework.ViewModels;
using Ralrelia.Guest.LayeringInfo.Framework.Views.Interfaces;

namespace Ralrelia.Guest.LayeringInfo.Framework.Views
{
    public class ViewManager : IViewManager
    {
        private readonly IRootViewModelFactory _viewModelFactory;
        private readonly IViewFactory _viewFactory;

        public ViewManager(IRootViewModelFactory viewModelFactory, IViewFactory viewFactory)
        {
            _viewModelFactory = viewModelFactory;
            _viewFactory = viewFactory;
        }

        public bool? Show<T>(T model, IRootView owner = null, string viewCategory = null)
        {
            // The using releases the view and view model as soon as ShowModal returns the dialog
            // result.
            using (var view = CreateView(model, viewCategory))
            {
                return view.Value.ShowModal(owner);
            }
        }

        public async Task ShowAsync<T>(T model, IRootView owner = null, string viewCategory = null)
        {
            // Release waits until the task from Show completes, which for windowed views is when
            // the window closes. The finally block also releases both if Show throws.
            var view = CreateView(model, viewCategory);

            try
            {
                await view.Value.Show(owner);
            }
            finally
            {
                view.Dispose();
            }
        }

        private ScopedAction<IRootView> CreateView<T>(T model, string viewCategory)
        {
            // view starts as null so the catch can tell whether the view factory had already
            // produced a view.
            ScopedAction<IRootView> view = null;
            var viewModel = CreateViewModel<T>(viewCategory);

            try
            {
                // The disposal action releases the view first and then the view model it was built
                // from.
                view = ScopedAction.Create(_viewFactory.Create(viewModel.Value, viewCategory), x =>
                {
                    _viewFactory.Release(x);
                    viewModel.Dispose();
                });

                // Initialize runs only after the view exists, because the view model receives the
                // view as its second argument. If Initialize throws, the catch releases both.
                viewModel.Value.Initialize(model, view.Value);

                return view;
            }
            catch
            {
                // If the view factory itself threw, view is still null, and only the view model is
                // released.
                view?.Dispose();
                viewModel.Dispose();
                throw;
            }
        }

        private ScopedAction<IRootViewModel<T>> CreateViewModel<T>(string viewCategory)
        {
            // The factory's Release becomes the scope's disposal action, so disposing the scope
            // hands the view model back to the container.
            return ScopedAction.Create(_viewModelFactory.Create<T>(viewCategory), _viewModelFactory.Release);
        }
    }
}
