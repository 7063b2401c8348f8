using System;
using System.Linq;
using System.Reflection;
using global::Castle.DynamicProxy;
using global::Castle.Facilities.TypedFactory;

namespace Uni.Core.Adapters.ioc.Castle.Selectors
{
    /// <summary>
    /// A typed factory selector that closes an open generic service with the types of the
    /// factory method's first arguments, e.g. IRootView&lt;T&gt; from Create(viewModel, ...).
    /// </summary>
    public class SelectorByClosingGenericWithArgs : DefaultTypedFactoryComponentSelector
    {
        private readonly Type _openGeneric;

        public SelectorByClosingGenericWithArgs(Type openGeneric)
        {
            _openGeneric = openGeneric;
            NumberOfGenericArguments = openGeneric.GetGenericArguments().Length;
        }

        protected int NumberOfGenericArguments { get; }

        protected override Type GetComponentType(MethodInfo method, object[] arguments)
        {
            return _openGeneric.MakeGenericType(arguments.Take(NumberOfGenericArguments).Select(ProxyUtil.GetUnproxiedType).ToArray());
        }
    }
}
