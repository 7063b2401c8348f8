/*
 * Implements IRootView and IRootView<T> for proxied Window views by routing calls to the window.
 * Show, ShowModal and Close drive the window, and the ViewModel property reads and writes its
 * DataContext. Windsor calls SetInterceptedComponentModel for the intercepted component, which
 * builds the method table. Intercept then looks up each call there, and unlisted methods proceed
 * to the window itself. The modeless Show returns a task completed from the window's Closed event.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using Castle.Core;
using Castle.Core.Interceptor;
using Castle.DynamicProxy;

using Uni.Core.Base;
using Uni.Core.Base.Extensions;
using Ralrelia.Guest.LayeringInfo.Framework.Views.Interfaces;

namespace Ralrelia.Guest.LayeringInfo.Framework.Windsor.Interceptors
{
    public class WindowRootViewInterceptor : IInterceptor, IOnBehalfAware
    {
        /// <summary>
        /// This table is filled in SetInterceptedComponentModel. Its default-value fallback sends
        /// every method it does not list on to the window.
        /// </summary>
        private IDictionary<MethodInfo, Action<IInvocation>> _methodMap;

        /// <summary>
        /// This flag records whether the last show was modal, which decides how HandleClose ends
        /// the window.
        /// </summary>
        private bool _isDialog;

        /// <summary>
        /// There is one task per interceptor, and each proxied window has its own interceptor
        /// because the interceptor is registered transient. The task is completed in
        /// HandleWindowClosed.
        /// </summary>
        private readonly TaskCompletionSource<bool?> _tcs = new TaskCompletionSource<bool?>();

        public void Intercept(IInvocation invocation)
        {
            _methodMap[invocation.Method](invocation);
        }

        public void SetInterceptedComponentModel(ComponentModel target)
        {
            // The closed IRootView<T> among the component's services (the type ViewInstaller
            // forwards) supplies the exact ViewModel getter and setter being intercepted.
            var viewModelProp = target.Services.First(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IRootView<>)).GetProperty("ViewModel");

            // Show, ShowModal and Close map to handlers. ViewModel reads and writes DataContext,
            // so bindings in the window see the view model that ViewManager passes in.
            _methodMap = new Dictionary<MethodInfo, Action<IInvocation>>
            {
                { GetMethod<IRootView>("Show"), HandleShow },
                { GetMethod<IRootView>("ShowModal"), HandleShowModal },
                { GetMethod<IRootView>("Close"), HandleClose },

                { viewModelProp.GetMethod, i => i.ReturnValue = GetWindow(i).DataContext },
                { viewModelProp.SetMethod, i => GetWindow(i).DataContext = i.Arguments[0] }
            }.WithDefaultValue(x => x.Proceed());
        }

        private void HandleShowModal(IInvocation invocation)
        {
            var window = GetWindow(invocation);

            // The owner root view is unwrapped to its Window before showing.
            window.Owner = ((IRootView)invocation.Arguments[0]).AsInterface<Window>();

            _isDialog = true;

            // ShowDialog blocks until the window closes and returns its DialogResult, which
            // becomes ShowModal's result.
            invocation.ReturnValue = window.ShowDialog();
        }

        private void HandleShow(IInvocation invocation)
        {
            var window = GetWindow(invocation);

            window.Owner = ((IRootView)invocation.Arguments[0]).AsInterface<Window>();
            // The handler is attached before Show, so the close is not missed.
            window.Closed += HandleWindowClosed;

            _isDialog = false;

            window.Show();

            // The caller gets the pending task, and it completes only after the window closes.
            invocation.ReturnValue = _tcs.Task;
        }

        private void HandleClose(IInvocation invocation)
        {
            var window = GetWindow(invocation);

            // In a dialog, setting DialogResult closes the window and ends ShowDialog with that
            // value. WPF rejects DialogResult on a modeless window, so that case calls Close, and
            // the task from Show then ends with a null DialogResult.
            if (_isDialog)
            {
                window.DialogResult = (bool?)invocation.Arguments[0];
            }
            else
            {
                window.Close();
            }
        }

        private void HandleWindowClosed(object sender, EventArgs eventArgs)
        {
            // The sender is the InternalWindow wrapper, because its Closed wrapper passes itself
            // as sender.
            var window = (IInternalWindow)sender;

            try
            {
                // Removal goes through the same wrapper whose handler table holds the delegate, so
                // the detach finds it.
                window.Closed -= HandleWindowClosed;
            }
            finally
            {
                // The finally block completes the task even if detaching the handler throws.
                _tcs.SetResult(window.DialogResult);
            }
        }

        /// <summary>
        /// Each call wraps the proxy's Window in a new InternalWindow. Being internal virtual, this
        /// method can be overridden to supply another IInternalWindow.
        /// </summary>
        internal virtual IInternalWindow GetWindow(IInvocation invocation)
        {
            return new InternalWindow(invocation.Proxy.AsInterface<Window>());
        }

        private static MethodInfo GetMethod<T>(string name)
        {
            return typeof(T).GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        }

        [ExcludeFromCodeCoverage]
        internal class InternalWindow : IInternalWindow
        {
            /// <summary>
            /// This table maps each caller's handler to the delegate actually attached to
            /// Window.Closed, so remove can detach that exact delegate.
            /// </summary>
            private readonly ConcurrentDictionary<EventHandler, EventHandler> _closedHandlers = new ConcurrentDictionary<EventHandler, EventHandler>();

            internal readonly Window Window;

            public InternalWindow(Window window)
            {
                Window = window;
            }

            public object DataContext
            {
                get { return Window.DataContext; }
                set { Window.DataContext = value; }
            }

            public Window Owner
            {
                get { return Window.Owner; }
                set { Window.Owner = value; }
            }

            public bool? DialogResult
            {
                get { return Window.DialogResult; }
                set { Window.DialogResult = value; }
            }

            public bool? ShowDialog()
            {
                return Window.ShowDialog();
            }

            public event EventHandler Closed
            {
                add
                {
                    // The attached delegate replaces the Window as sender with this wrapper before
                    // calling the caller's handler.
                    Window.Closed += _closedHandlers.GetOrAdd(value, s => (o, e) => s(this, e));
                }
                remove
                {
                    EventHandler eventHandler;
                    // Removing a handler that was never added finds nothing and leaves
                    // Window.Closed unchanged.
                    if (_closedHandlers.TryRemove(value, out eventHandler))
                    {
                        Window.Closed -= eventHandler;
                    }
                }
            }

            public void Show()
            {
                Window.Show();
            }

            public void Close()
            {
                Window.Close();
            }
        }

// ReSharper disable InconsistentNaming
        internal interface IInternalWindow
        {
            object DataContext { get; set; }
            Window Owner { get; set; }
            bool? DialogResult { get; set; }

            bool? ShowDialog();

            event EventHandler Closed;

            void Show();
            void Close();
        }
// ReSharper restore InconsistentNaming
    }
}
