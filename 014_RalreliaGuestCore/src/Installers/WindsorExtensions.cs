/*
 * Adds AsStub, which puts StubInterceptor on a component registration so its calls return default
 * values.
 */
using System.Diagnostics.CodeAnalysis;

using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Ralrelia.Guest.Core.Installers
{
    [ExcludeFromCodeCoverage]
    public static class WindsorExtensions
    {
        public static ComponentRegistration<T> AsStub<T>(this ComponentRegistration<T> registration)
            where T : class
        {
            // StubInterceptor must itself be registered in the container for this to resolve.
            return registration.Interceptors<StubInterceptor>();
        }
    }
}
