using global::Castle.Windsor;

namespace Uni.Core.Adapters.ioc.Castle
{
    /// <summary>
    /// Forwards to Windsor. Each object from Resolve should go back through Release.
    /// </summary>
    public class WindsorContainerAdapter : IContainerAdapter
    {
        private readonly IWindsorContainer _container;

        public WindsorContainerAdapter(IWindsorContainer container)
        {
            _container = container;
        }

        public T Resolve<T>() => _container.Resolve<T>();

        public T Resolve<T>(string name) => _container.Resolve<T>(name);

        public void Release(object component) => _container.Release(component);
    }
}
