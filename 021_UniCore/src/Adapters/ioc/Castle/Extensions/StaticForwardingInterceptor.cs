using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using global::Castle.Core;
using global::Castle.Core.Interceptor;
using global::Castle.DynamicProxy;

namespace Uni.Core.Adapters.ioc.Castle.Extensions
{
    /// <summary>
    /// Calls the static method of the same name whose parameters take the call's arguments. Its
    /// result stands as the return value even where the interface method returns void, so that
    /// interceptors before this one can read it.
    /// </summary>
    public class StaticForwardingInterceptor : IInterceptor, IOnBehalfAware
    {
        /// <summary>
        /// The component model must hold a Type under this key. That Type is searched for static
        /// methods.
        /// </summary>
        internal const string StaticTypeKey = "Uni.Core.StaticallyImplementedBy";
        /// <summary>
        /// The cache maps each interface method to its static target. GetOrAdd may run FindTarget
        /// twice in a race, and both runs give the same method.
        /// </summary>
        private readonly ConcurrentDictionary<MethodInfo, MethodInfo> _targets = new ConcurrentDictionary<MethodInfo, MethodInfo>();
        private Type _type;

        public void SetInterceptedComponentModel(ComponentModel target)
        {
            _type = (Type)target.ExtendedProperties[StaticTypeKey];
        }

        public void Intercept(IInvocation invocation)
        {
            var target = _targets.GetOrAdd(invocation.Method, FindTarget);
            // The cache keeps the open definition. It is closed with each call's own type
            // arguments, because they can differ from call to call.
            if (target.IsGenericMethodDefinition)
            {
                target = target.MakeGenericMethod(invocation.GenericArguments);
            }
            var arguments = invocation.Arguments;
            object result;
            try
            {
                // The arguments array is passed as it is, so the static method's ref and out
                // results are written into it.
                result = target.Invoke(null, arguments);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                // This rethrows the static method's own exception with its stack, instead of the
                // TargetInvocationException that wraps it.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            // This copies ref and out results back onto the invocation so that the caller sees
            // them.
            for (var i = 0; i < arguments.Length; i++)
            {
                invocation.SetArgumentValue(i, arguments[i]);
            }
            var returnType = invocation.Method.ReturnType;
            // A result that doesn't fit the return type is converted. For example, an int 1
            // becomes 1L for a long return type. An enum is converted to its underlying type,
            // since ChangeType can't target an enum.
            invocation.ReturnValue = returnType == typeof(void) || result == null || returnType.IsInstanceOfType(result)
                ? result
                : Convert.ChangeType(result, returnType.IsEnum ? Enum.GetUnderlyingType(returnType) : returnType);
        }

        private MethodInfo FindTarget(MethodInfo method)
        {
            var parameters = method.GetParameters().Select(p => p.ParameterType).ToArray();
            var candidates = _type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                .Where(m => m.Name == method.Name && m.GetParameters().Length == parameters.Length
                            && m.IsGenericMethodDefinition == method.IsGenericMethod
                            && (!m.IsGenericMethodDefinition || m.GetGenericArguments().Length == method.GetGenericArguments().Length))
                .ToList();
            // An exact match of parameter types is chosen before a merely assignable one, so an
            // overload that fits exactly always wins.
            var target = candidates.FirstOrDefault(m => Matches(m, method, (a, b) => a == b))
                         ?? candidates.FirstOrDefault(m => Matches(m, method, Accepts));
            if (target == null)
            {
                throw new MissingMethodException(_type.FullName, method.Name);
            }
            return target;
        }

        private static bool Matches(MethodInfo candidate, MethodInfo method, Func<Type, Type, bool> match)
        {
            var open = method.IsGenericMethod ? method.GetGenericMethodDefinition() : method;
            var typeArguments = open.GetGenericArguments();
            // The candidate is closed over the method's own type parameters, so that a T in both
            // signatures compares as equal.
            var closed = candidate.IsGenericMethodDefinition ? candidate.MakeGenericMethod(typeArguments) : candidate;
            return closed.GetParameters().Zip(open.GetParameters(), (c, m) => match(c.ParameterType, m.ParameterType)).All(x => x);
        }

        private static bool Accepts(Type parameter, Type argument)
        {
            // A ref parameter pairs only with a ref parameter.
            if (parameter.IsByRef != argument.IsByRef)
            {
                return false;
            }
            if (parameter.IsByRef)
            {
                parameter = parameter.GetElementType();
                argument = argument.GetElementType();
            }
            // Either direction is accepted, so the static parameter may be wider or narrower than
            // the interface parameter.
            return parameter.IsAssignableFrom(argument) || argument.IsAssignableFrom(parameter);
        }
    }
}
