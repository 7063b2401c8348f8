/*
 * Keeps COM objects returned through intercepted interfaces inside proxies and tracks them for
 * release. On each call it strips its own proxies from the arguments so the target receives the
 * raw COM objects, then proceeds. It wraps the return value and every out parameter in new
 * interface proxies that use this same interceptor, so objects reached through one another stay
 * intercepted. Each raw COM object it wraps is pushed onto a shared stack, and Dispose releases
 * them in reverse order. Arrays whose element type is an interface, an array or object are handled
 * element by element.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using Castle.DynamicProxy;
using Ralrelia.Guest.Core.Services.Interfaces;
using Uni.Core.Base;
using Uni.Core.Base.Extensions;

namespace Ralrelia.Guest.Core.Facilities.ComObject
{
    internal sealed class ScopedComObjectInterceptor : IInterceptor, IDisposable
    {
        private readonly IReadOnlyDictionary<Guid, Type> _comTypes;
        private readonly ConcurrentStack<object> _defaultScope;
        private readonly IMarshal _marshal;
        private readonly IProxyGenerator _proxyGenerator;

        public ScopedComObjectInterceptor(
            IProxyGenerator proxyGenerator,
            IMarshal marshal,
            IReadOnlyDictionary<Guid, Type> comTypes,
            ConcurrentStack<object> defaultScope)
        {
            _proxyGenerator = proxyGenerator;
            _marshal = marshal;
            _comTypes = comTypes;
            _defaultScope = defaultScope;
        }

        public void Intercept(IInvocation invocation)
        {
            // Unwrapping happens before Proceed so the target receives raw objects rather than
            // this interceptor's proxies.
            for (var i = 0; i < invocation.Arguments.Length; ++i)
            {
                invocation.Arguments[i] = Unwrap(invocation.Arguments[i]);
            }

            invocation.Proceed();

            invocation.ReturnValue = Wrap(invocation.Method.ReturnType, invocation.ReturnValue);

            // Only by-ref out parameters are rewrapped; after Proceed the arguments array holds
            // their output values.
            foreach (var parameter in invocation.Method.GetParameters().Where(p => p.IsOut && p.ParameterType.IsByRef))
            {
                invocation.Arguments[parameter.Position] =
                    Wrap(parameter.ParameterType.GetElementType(), invocation.Arguments[parameter.Position]);
            }
        }

        public void Dispose()
        {
            // Pops until the stack is empty, so a second Dispose finds nothing left to release.
            while (_defaultScope.TryPop(out var comObject))
            {
                _marshal.ReleaseComObject(comObject);
            }
        }

        private object Unwrap(object obj)
        {
            if (obj is Array array)
            {
                if (CanWrap(obj.GetType().GetElementType()))
                {
                    foreach (var indices in array.GetAllIndices())
                    {
                        array.SetValue(Unwrap(array.GetValue(indices)), indices);
                    }
                }

                return obj;
            }

            var proxy = obj as IProxyTargetAccessor;
            // Only proxies carrying this interceptor are unwrapped; any other object, including
            // foreign proxies, passes through unchanged.
            return proxy?.GetInterceptors().OfType<ScopedComObjectInterceptor>().Any() == true
                ? proxy.DynProxyGetTarget()
                : obj;
        }

        private object Wrap(Type type, object obj)
        {
            if (obj == null)
            {
                return null;
            }

            if (obj is Array array)
            {
                var elementType = array.GetType().GetElementType();
                if (CanWrap(elementType))
                {
                    foreach (var indices in array.GetAllIndices())
                    {
                        array.SetValue(Wrap(elementType, array.GetValue(indices)), indices);
                    }
                }

                return obj;
            }

            if (_marshal.IsComObject(obj))
            {
                // Pushed once for each wrap, so an object returned by two calls is released twice
                // on Dispose.
                _defaultScope.Push(obj);

                // An object-typed result is given the interface its IDispatch type info names; if
                // that interface is unknown, type becomes null and the raw object is returned.
                if (type == typeof(object))
                {
                    type = GetInterfaceFromDispatch(obj);
                }
            }

            // A null or non-interface type is returned as is, so only interface-typed values get
            // proxies.
            return type?.IsInterface != true
                ? obj
                : _proxyGenerator.CreateInterfaceProxyWithTargetInterface(
                    type,
                    obj,
                    this);
        }

        private static bool CanWrap(Type type)
        {
            // Element types worth visiting in an array: interfaces and object may hold COM
            // objects, and nested arrays may contain them.
            return type.IsInterface || type.IsArray || type == typeof(object);
        }

        private Type GetInterfaceFromDispatch(object obj)
        {
            // Asks for type info index 0 with locale 0; objects that do not implement IDispatch
            // give null.
            var pType = (obj as IDispatch)?.GetTypeInfo(0, 0);

            return pType != null
                ? _comTypes.GetValueOrDefault(GetGuid(pType))
                : null;
        }

        private static unsafe Guid GetGuid(ITypeInfo typeInfo)
        {
            typeInfo.GetTypeAttr(out var typePtr);
            // The GUID is read inside the scope, before ReleaseTypeAttr frees the structure the
            // pointer refers to.
            using (ScopedAction.Create(typePtr, typeInfo.ReleaseTypeAttr))
            {
                var typeAttr = (TYPEATTR*)(void*)typePtr;

                return typeAttr->guid;
            }
        }
    }
}
