/*
 * Interceptor that implements IRoutedCommandHandler.CanExecute and Execute on a proxy by
 * forwarding them to commands found on the proxy through the routed-command extractor. The first
 * argument of each call is the routed command. It is looked up in a dictionary that maps routed
 * commands, read from public static properties named in the attributes, to the component's own
 * commands. The second argument is passed on as the command parameter. The dictionary is built on
 * first use and cached, and calls to other methods proceed to the target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Input;
using Castle.DynamicProxy;
using Ralrelia.Guest.LayeringInfo.Framework.Commanding;
using Uni.Core.Base;
using Uni.Core.Base.Extensions;

namespace Ralrelia.Guest.LayeringInfo.Framework.Windsor.Interceptors
{
    public class RoutedCommandHandlerInterceptor : IInterceptor
    {
        /// <summary>
        /// Built once in the constructor; the fallback action passed to it proceeds for methods
        /// that have no entry.
        /// </summary>
        private readonly IDictionary<MethodInfo, Action<IInvocation>> _methodHandlers;

        private IDictionary<ICommand, ICommand> _commands;

        private readonly ICommandExtractor<RoutedCommandAttribute> _extractor;

        public RoutedCommandHandlerInterceptor(ICommandExtractor<RoutedCommandAttribute> extractor)
        {
            _extractor = extractor;
            _methodHandlers = new Dictionary<MethodInfo, Action<IInvocation>>
                              {
                                  {
                                      typeof(IRoutedCommandHandler).GetMethod("CanExecute"),
                                      i =>
                                      i.ReturnValue = GetCommand(i)?.CanExecute(i.Arguments[1])
                                      },
                                  {typeof(IRoutedCommandHandler).GetMethod("Execute"),
                                      i =>
                                      GetCommand(i)?.Execute(i.Arguments[1])
                                      }
                              }.WithDefaultValue(i =>
                                                 {
                                                     i.Proceed();
                                                 });
        }

        private ICommand GetCommand(IInvocation i)
        {
            var commands = _commands ?? (_commands = GetCommands(i));

            // Arguments[0] is the routed command; the lookup yields null for a command that has no
            // entry.
            return commands.GetValueOrDefault((ICommand) i.Arguments[0]);
        }

        public void Intercept(IInvocation invocation)
        {
            _methodHandlers[invocation.Method].Invoke(invocation);
        }

        internal IDictionary<ICommand, ICommand> GetCommands(IInvocation invocation)
        {
            var proxy = invocation.Proxy.AsInterface<object>();

            // Keys are the static command instances: the attribute names a class and a public
            // static property on it, read with GetValue(null); First throws
            // InvalidOperationException if no such property exists.
            return _extractor.ExtractCommands(proxy, (a, m) =>
                                                     (ICommand) a
                                                         .CommandClass
                                                         .GetProperties(BindingFlags.Static | BindingFlags.Public)
                                                         .First(p => p.Name == a.CommandName)
                                                         .GetValue(null));
        }
    }
}
