// Stand-in for Castle's WCF integration facility, which no registry here serves. It holds only
// what the remote layering installers call: a component registered AsWcfService is hosted by a
// System.ServiceModel ServiceHost on its endpoint from its registration until the container is
// disposed, each call reaching the component as the container resolves it (interceptors included);
// a component registered AsWcfClient is a channel of a ChannelFactory on its endpoint.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

using Castle.MicroKernel;
using Castle.MicroKernel.Facilities;
using Castle.MicroKernel.ModelBuilder.Descriptors;
using Castle.MicroKernel.Proxy;
using Castle.MicroKernel.Registration;

namespace Castle.Facilities.WcfIntegration
{
    /// <summary>
    /// An endpoint a component is served or reached on.
    /// </summary>
    public sealed class WcfEndpoint
    {
        private WcfEndpoint(ServiceEndpoint endpoint)
        {
            Endpoint = endpoint;
        }

        public ServiceEndpoint Endpoint { get; }

        public static WcfEndpoint FromEndpoint(ServiceEndpoint endpoint)
        {
            return new WcfEndpoint(endpoint);
        }
    }

    /// <summary>
    /// How a component registered AsWcfService is hosted.
    /// </summary>
    public class DefaultServiceModel
    {
        public DefaultServiceModel(WcfEndpoint endpoint)
        {
            Endpoint = endpoint;
        }

        public WcfEndpoint Endpoint { get; }
    }

    public static class WcfRegistrationExtensions
    {
        /// <summary>
        /// The WcfFacility opens a ServiceHost for the component when it is registered.
        /// </summary>
        public static ComponentRegistration<T> AsWcfService<T>(this ComponentRegistration<T> registration, DefaultServiceModel model)
            where T : class
        {
            return registration.ExtendedProperties(Property.ForKey<DefaultServiceModel>().Eq(model));
        }

        /// <summary>
        /// The component is a channel to the endpoint, with the endpoint's behaviours; the container
        /// disposes (closes) it on release. A channel's type reads as the contract interface, so the
        /// interceptors' proxy calls it through that interface.
        /// </summary>
        public static ComponentRegistration<T> AsWcfClient<T>(this ComponentRegistration<T> registration, WcfEndpoint endpoint)
            where T : class
        {
            var factory = new ChannelFactory<T>(endpoint.Endpoint);
            return registration.UsingFactoryMethod(() => factory.CreateChannel())
                .AddDescriptor(new DelegatingModelDescriptor((kernel, model) => model.ObtainProxyOptions().AllowChangeTarget = true, null));
        }
    }

    /// <summary>
    /// Hosts the components registered AsWcfService, and closes their hosts with the container.
    /// </summary>
    public class WcfFacility : AbstractFacility
    {
        private readonly List<ServiceHost> _hosts = new List<ServiceHost>();

        protected override void Init()
        {
            Kernel.ComponentRegistered += OnComponentRegistered;
        }

        protected override void Dispose()
        {
            foreach (var host in _hosts)
            {
                if (host.State == CommunicationState.Opened)
                {
                    host.Close();
                }
                else
                {
                    host.Abort();
                }
            }
            _hosts.Clear();
        }

        private void OnComponentRegistered(string key, IHandler handler)
        {
            var model = handler.ComponentModel;
            if (!(model.ExtendedProperties[typeof(DefaultServiceModel)] is DefaultServiceModel serviceModel))
            {
                return;
            }

            var host = new ServiceHost(model.Implementation);
            host.Description.Endpoints.Add(serviceModel.Endpoint.Endpoint);
            host.Description.Behaviors.Add(new ContainerInstanceProvider(Kernel, model.Services.First()));
            _hosts.Add(host);
            host.Open();
        }

        /// <summary>
        /// Hands each call the component as the container resolves it.
        /// </summary>
        private sealed class ContainerInstanceProvider : IServiceBehavior, IInstanceProvider
        {
            private readonly IKernel _kernel;
            private readonly Type _service;

            public ContainerInstanceProvider(IKernel kernel, Type service)
            {
                _kernel = kernel;
                _service = service;
            }

            public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
            {
                foreach (var endpoint in serviceHostBase.ChannelDispatchers.OfType<ChannelDispatcher>().SelectMany(d => d.Endpoints))
                {
                    endpoint.DispatchRuntime.InstanceProvider = this;
                }
            }

            public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase,
                Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
            {
            }

            public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
            {
            }

            public object GetInstance(InstanceContext instanceContext)
            {
                return _kernel.Resolve(_service);
            }

            public object GetInstance(InstanceContext instanceContext, Message message)
            {
                return GetInstance(instanceContext);
            }

            public void ReleaseInstance(InstanceContext instanceContext, object instance)
            {
                _kernel.ReleaseComponent(instance);
            }
        }
    }
}
