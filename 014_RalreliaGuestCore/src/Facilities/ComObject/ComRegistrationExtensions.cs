/*
 * Lets a Castle Windsor registration opt into scoped COM object handling by attaching the
 * descriptor that installs the interceptor, and returns the registration for chaining.
 */
using System.Diagnostics.CodeAnalysis;
using Castle.MicroKernel.Registration;

namespace Ralrelia.Guest.Core.Facilities.ComObject
{
    [ExcludeFromCodeCoverage]
    public static class ComRegistrationExtensions
    {
        public static ComponentRegistration<T> AsScopedComObject<T>(this ComponentRegistration<T> registration)
            where T : class
        {
            registration.AddDescriptor(new ScopedComObjectDescriptor());
            return registration;
        }
    }
}
