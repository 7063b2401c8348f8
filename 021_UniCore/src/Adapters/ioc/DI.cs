namespace Uni.Core.Adapters.ioc
{
    /// <summary>
    /// A container, for the code that the container itself does not create (views, marshallers).
    /// </summary>
    public interface IContainerAdapter
    {
        T Resolve<T>();

        T Resolve<T>(string name);

        void Release(object component);
    }

    /// <summary>
    /// The program's container, once the program has initialized it.
    /// </summary>
    public static class DI
    {
        private static IContainerAdapter _container;

        public static void Initialize(IContainerAdapter container) => _container = container;

        public static T Resolve<T>() => _container.Resolve<T>();

        public static T Resolve<T>(string name) => _container.Resolve<T>(name);

        public static void Release(object component) => _container.Release(component);
    }
}
