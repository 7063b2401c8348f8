/*
 * Castle DynamicProxy interceptor that answers calls to the ICommandProvider.Commands getter with
 * a dictionary of commands taken from the proxy itself, and lets every other call proceed to the
 * target. Each command is keyed by its attribute's Name or, when that is null, by the method name.
 * The dictionary is built on the first Commands call and kept in this interceptor, so later calls
 * return the same instance.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Input;
using Castle.DynamicProxy;
using Ralrelia.Guest.LayeringInfo.Framework.Commanding;
using Uni.Core.Base.Extensions;

namespace Ralrelia.Guest.LayeringInfo.Framework.Windsor.Interceptors
{
    public class CommandProviderInterceptor : IInterceptor
    {
        /// <summary>
        /// Matched against invocation.Method, so only calls made through the interface getter are
        /// answered here.
        /// </summary>
        private static readonly MethodInfo InterceptedMethod = typeof(ICommandProvider).GetProperty("Commands").GetMethod;

        private IDictionary<string, ICommand> _commands;

        private readonly ICommandExtractor<CommandAttribute> _extractor;

        public CommandProviderInterceptor(ICommandExtractor<CommandAttribute> extractor)
        {
            _extractor = extractor;
        }

        public void Intercept(IInvocation invocation)
        {
            if (invocation.Method == InterceptedMethod)
            {
                // The null-coalescing assignment builds the dictionary once and reuses it for this
                // interceptor's lifetime.
                invocation.ReturnValue = _commands ?? (_commands = GetCommands(invocation));
            }
            else
            {
                invocation.Proceed();
            }
        }

        internal IDictionary<string, ICommand> GetCommands(IInvocation invocation)
        {
            var proxy = invocation.Proxy.AsInterface<object>();

            return _extractor.ExtractCommands(proxy, (a, m) => a.Name ?? m.Name);
        }
    }
}
