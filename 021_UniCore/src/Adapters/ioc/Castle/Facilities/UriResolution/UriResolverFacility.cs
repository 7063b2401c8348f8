using System;
using System.Linq;
using global::Castle.MicroKernel;
using global::Castle.MicroKernel.Facilities;
using global::Castle.MicroKernel.Registration;
using Uni.Core.Lifecycle;

namespace Uni.Core.Adapters.ioc.Castle.Facilities.UriResolution
{
    /// <summary>
    /// The scheme of the URIs the component handles.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class UriSchemeAttribute : Attribute
    {
        public UriSchemeAttribute(string scheme)
        {
            Scheme = scheme;
        }

        public string Scheme { get; }
    }

    /// <summary>
    /// Creates the component of T whose [UriScheme] is the URI's, handing it the URI.
    /// </summary>
    public interface IUriResolver : IRelease
    {
        T Resolve<T>(Uri uri);
    }

    public class UriResolverFacility : AbstractFacility
    {
        protected override void Init() => Kernel.Register(Component.For<IUriResolver>().Instance(new UriResolver(Kernel)));

        private class UriResolver : IUriResolver
        {
            private readonly IKernel _kernel;

            public UriResolver(IKernel kernel)
            {
                _kernel = kernel;
            }

            /// <summary>
            /// The URI goes to a constructor parameter or [Injected] property named uri or of
            /// type Uri.
            /// </summary>
            public T Resolve<T>(Uri uri)
            {
                var handler = _kernel.GetAssignableHandlers(typeof(T)).FirstOrDefault(h =>
                    h.ComponentModel.Implementation.GetCustomAttributes(typeof(UriSchemeAttribute), true)
                        .Cast<UriSchemeAttribute>().Any(a => string.Equals(a.Scheme, uri.Scheme, StringComparison.OrdinalIgnoreCase)));
                if (handler == null)
                {
                    throw new NotSupportedException($"No {typeof(T).Name} handles the scheme '{uri.Scheme}'.");
                }
                return (T)_kernel.Resolve(handler.ComponentModel.Name, typeof(T), new Arguments().AddNamed("uri", uri).AddTyped(uri));
            }

            public void Release(object component) => _kernel.ReleaseComponent(component);
        }
    }
}
