using Uni.Core.Registry;

namespace Uni.Core.Interfaces
{
    public static class RegKeyExtensions
    {
        /// <summary>
        /// A typed view of the key through the interface T (or a map of its sub-keys, for an
        /// IDictionary or IDisposableDictionary); null for a null key. Disposing the view disposes
        /// the key when dispose is true.
        /// </summary>
        public static T As<T>(this IRegKey key, bool dispose = true) where T : class
        {
            return (T)RegistryView.Create(typeof(T), key, dispose, null);
        }
    }
}
