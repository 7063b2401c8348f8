using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;
using Uni.Core.EventManager.Interfaces;

namespace Uni.Core.EventManager.Adapters.DistributedEventManager
{
    public class DistributedEventManager : IDistributedEventManager
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Handlers are keyed by the exact event type they were subscribed with. The same handler
        /// may be listed more than once.
        /// </summary>
        private readonly Dictionary<Type, List<Delegate>> _handlers = new Dictionary<Type, List<Delegate>>();

        public void Subscribe<T>(EventHandler<T> handler)
        {
            lock (_handlers)
            {
                if (!_handlers.TryGetValue(typeof(T), out var handlers))
                {
                    _handlers[typeof(T)] = handlers = new List<Delegate>();
                }
                handlers.Add(handler);
            }
        }

        public void Unsubscribe<T>(EventHandler<T> handler)
        {
            lock (_handlers)
            {
                if (_handlers.TryGetValue(typeof(T), out var handlers))
                {
                    // Remove drops one occurrence only, so a handler subscribed twice must be
                    // unsubscribed twice.
                    handlers.Remove(handler);
                }
            }
        }

        public void Publish(object sender, object eventObject)
        {
            Delegate[] handlers;
            lock (_handlers)
            {
                // Lookup uses the event's exact runtime type, so handlers subscribed for a base
                // type or interface are not called. The copy lets handlers subscribe or
                // unsubscribe while running, without holding the lock.
                handlers = _handlers.TryGetValue(eventObject.GetType(), out var list) ? list.ToArray() : new Delegate[0];
            }
            foreach (var handler in handlers)
            {
                try
                {
                    // DynamicInvoke wraps a handler's exception in TargetInvocationException. A
                    // failing handler is logged and the remaining handlers still run.
                    handler.DynamicInvoke(sender, eventObject);
                }
                catch (TargetInvocationException e)
                {
                    Log.ErrorFormat("Handler of {0} failed: {1}", eventObject.GetType().Name, e.InnerException);
                }
            }
        }
    }
}
