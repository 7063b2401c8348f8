/*
 * Answers every intercepted call without invoking a target, giving back the return type's default
 * value.
 */
using System;
using Castle.DynamicProxy;

namespace Ralrelia.Guest.Core.Installers
{
    public class StubInterceptor : IInterceptor
    {
        public void Intercept(IInvocation invocation)
        {
            if (invocation.Method.ReturnType != typeof(void))
            {
                invocation.ReturnValue = GetDefault(invocation.Method.ReturnType);
            }
        }

        private static object GetDefault(Type type)
        {
            // A value type yields its zeroed default, e.g. 0 for int or false for bool; reference
            // types get null.
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }
    }
}
