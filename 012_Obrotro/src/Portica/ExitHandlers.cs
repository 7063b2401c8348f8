/*
 * Keeps a list of callbacks that Handle invokes synchronously with one exception object, in
 * registration order.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;

namespace Obrotro.Portica
{
    internal class ExitHandlers
    {
        public delegate void Handler(Exception exception);
        private List<Handler> _handlers;

        public ExitHandlers()
        {
            _handlers = new List<Handler>();
        }

        public void Register(Handler handler)
        {
            // Trace.Assert reports a null handler; the if below then ignores it rather than
            // storing it.
            Trace.Assert(handler != null);
            if (handler != null)
            {
                Trace.WriteLine(string.Format("ExitHandlers.Register:{0}", handler.Method.Name));
                // Delegate equality compares target and method, so registering the same method on
                // the same object twice adds it once. The same method on different objects is kept
                // once per object.
                if (!_handlers.Contains(handler))
                {
                    _handlers.Add(handler);
                }
            }
        }

        public void Unregister(Handler handler)
        {
            Trace.Assert(handler != null);
            if (handler != null)
            {
                Trace.WriteLine(string.Format("ExitHandlers.Unregister:{0}", handler.Method.Name));
                _handlers.Remove(handler);
            }
        }

        public void Handle(Exception exception)
        {
            Trace.WriteLine(string.Format("ExitHandlers.Handle Entry"));
            // A handler that throws stops the loop, and later handlers do not run. Registering or
            // unregistering from inside a handler changes the list during foreach, which makes the
            // enumerator throw.
            foreach (Handler handler in _handlers)
            {
                if (handler != null)
                {
                    handler(exception);
                }
            }

            Trace.WriteLine(string.Format("ExitHandlers.Handle Exit"));
        }
    }
}
