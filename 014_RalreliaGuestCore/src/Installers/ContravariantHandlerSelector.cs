/*
 * A handler selector that lets an unkeyed request for a generic interface with exactly one
 * contravariant parameter fall back to a handler registered for a base class of that argument.
 * HasOpinionAbout decides which requests it takes. When the kernel passes exactly one candidate
 * handler, SelectHandler keeps it. With several, it declines. Otherwise it rebuilds the service
 * type with each base class in turn, nearest first, and asks the kernel for assignable handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Castle.MicroKernel;

namespace Ralrelia.Guest.Core.Installers
{
    public class ContravariantHandlerSelector : IHandlerSelector
    {
        /// <summary>
        /// Kernel queried for handlers of each rebuilt service type.
        /// </summary>
        private readonly IKernel _kernel;

        public ContravariantHandlerSelector(IKernel kernel)
        {
            _kernel = kernel;
        }

        public bool HasOpinionAbout(string key, Type service)
        {
            // For example, IFoo<in T> closed as IFoo<Derived> qualifies, IFoo<in A, in B> does not
            // (two contravariant parameters), and any keyed lookup is left to the container.
            return key == null && service.IsInterface && service.IsConstructedGenericType
                   && service.GetGenericTypeDefinition().GetGenericArguments().Count(p => p.GenericParameterAttributes.HasFlag(GenericParameterAttributes.Contravariant)) == 1;
        }

        public IHandler SelectHandler(string key, Type service, IHandler[] handlers)
        {
            // A null handler array skips both checks and goes on to the base-class search.
            if (handlers?.Length == 1)
            {
                return handlers[0];
            }

            // With several candidates the selector makes no choice; returning null leaves it to
            // the container's default handling.
            if (handlers?.Length > 1)
            {
                return null;
            }

            var serviceDefinition = service.GetGenericTypeDefinition();

            // Position of the contravariant parameter in the definition, e.g. 0 for IFoo<in T>.
            var contravariantTypeIndex = serviceDefinition.GetGenericArguments()
                .Single(p => p.GenericParameterAttributes.HasFlag(GenericParameterAttributes.Contravariant))
                .GenericParameterPosition;

            var genericArguments = service.GetGenericArguments();
            
            // Lazy SelectMany with FirstOrDefault stops at the first base class that yields a
            // handler. For IFoo<Derived> with Derived : Base, it tries IFoo<Base>, then
            // IFoo<object>. The argument itself and its interfaces are never tried, and an
            // interface argument has no base class, so it gives null.
            var handler = GetAncestors(genericArguments[contravariantTypeIndex])
                .SelectMany(t =>
                {
                    // Overwrites one slot of the argument array in place for each ancestor tried.
                    genericArguments[contravariantTypeIndex] = t;
                    Type newServiceType;
                    try
                    {
                        // MakeGenericType throws when an ancestor breaks a constraint on the
                        // parameter; that ancestor is skipped.
                        newServiceType = serviceDefinition.MakeGenericType(genericArguments);
                    }
                    catch
                    {
                        return Enumerable.Empty<IHandler>();
                    }

                    return _kernel.GetAssignableHandlers(newServiceType);
                })
                .FirstOrDefault();
            return handler;
        }

        private static IEnumerable<Type> GetAncestors(Type t)
        {
            // Recursion ends at object, whose BaseType is null; the type passed in is not
            // included.
            return t.BaseType == null ? Enumerable.Empty<Type>() : new[] { t.BaseType }.Concat(GetAncestors(t.BaseType));
        }
    }
}
