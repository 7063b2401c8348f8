/*
 * Castle interceptor that raises INotifyPropertyChanged.PropertyChanged for a proxied component's
 * writable, non-indexed, virtual property setters. It also raises the event for properties that
 * name the set property through DependsOn. Windsor first passes the component model to
 * SetInterceptedComponentModel, which builds a map from each such setter to an action that runs
 * the real setter and then notifies. The same map sends the event's add and remove accessors to
 * handlers that keep subscribers in a field here. Intercept only looks up the invoked method in
 * that map, so SetInterceptedComponentModel must run before the first call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Markup;
using Castle.Core;
using Castle.Core.Interceptor;
using Castle.DynamicProxy;
using Uni.Core.Base;

namespace Ralrelia.Guest.LayeringInfo.Framework.Windsor.Interceptors
{
    public class NotifyPropertyChangedInterceptor : IInterceptor, IOnBehalfAware
    {
        private IDictionary<MethodInfo, Action<IInvocation>> _actionMap;

        /// <summary>
        /// Subscribers added through the proxy live here, not on the target; events use the proxy
        /// as sender.
        /// </summary>
        private PropertyChangedEventHandler _propertyChangedEvent;

        public void Intercept(IInvocation invocation)
        {
            _actionMap[invocation.Method].Invoke(invocation);
        }

        public void SetInterceptedComponentModel(ComponentModel target)
        {
            // Maps a property name to the properties that declare DependsOn for it; if FullName
            // has [DependsOn("First")], lookup["First"] yields "FullName".
            var dependentLookup =
                target.Implementation.GetProperties().SelectMany(p => p.GetCustomAttributes<System.Windows.Markup.DependsOnAttribute>(),
                                                                 (p, n) => new { p, n.Name })
                      .ToLookup(x => x.Name, x => x.p.Name);

            // Only virtual setters can be intercepted by the proxy, and indexers are left out
            // because a single name cannot describe which item changed.
            var result =
                target.Implementation.GetProperties()
                      .Where(p => p.CanWrite && p.GetIndexParameters().Length == 0 && p.SetMethod.IsVirtual)
                      .Select(
                          p =>
                          new { p.SetMethod, Dependents = GetDependents(p.Name, dependentLookup).ToList() })
                      .Select(p => new
                      {
                          p.SetMethod, Action = new Action<IInvocation>(i =>
                          {
                              // The setter runs first so handlers that read the property see the
                              // new value.
                              i.Proceed();
                              // Dependents starts with the property itself, so one event fires for
                              // it and one for each dependent, in that order.
                              foreach (var d in p.Dependents)
                                  _propertyChangedEvent?.Invoke(i.Proxy, new PropertyChangedEventArgs(d));
                          })
                      })
                      .ToDictionary(p => p.SetMethod, p => p.Action);

            var ed = typeof(INotifyPropertyChanged).GetEvent("PropertyChanged");

            // The proxy's add accessor never reaches the target; its handler argument is combined
            // into the local field.
            result.Add(ed.AddMethod,
                       i =>
                           _propertyChangedEvent =
                               (PropertyChangedEventHandler)Delegate.Combine(_propertyChangedEvent,
                                                                             (PropertyChangedEventHandler)
                                                                             i.Arguments[0]));

            result.Add(ed.RemoveMethod,
                       i =>
                           _propertyChangedEvent =
                               (PropertyChangedEventHandler)Delegate.Remove(_propertyChangedEvent,
                                                                            (PropertyChangedEventHandler)
                                                                            i.Arguments[0]));

            // The action passed here proceeds to the target and is meant for methods that have no
            // entry in the map.
            _actionMap = result.WithDefaultValue(i =>
                                                 {
                                                     i.Proceed();
                                                 });
        }


        /// <summary>
        /// Returns the name followed by its dependents, depth first: with B depending on A and C on
        /// B, A gives A, B, C. A property reached by two paths appears twice.
        /// </summary>
        IEnumerable<string> GetDependents(string name, ILookup<string, string> lookup)
        {
            return Enumerable.Repeat(name, 1).Concat(
                lookup[name].SelectMany(d => GetDependents(d, lookup)));
        }
    }
}
