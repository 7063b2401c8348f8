using Castle.DynamicProxy;

namespace Uni.Core.Base.Extensions
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// The object behind a Castle proxy (or the object itself), as T.
        /// </summary>
        public static T AsInterface<T>(this object obj)
        {
            while (obj is IProxyTargetAccessor accessor)
            {
                var target = accessor.DynProxyGetTarget();
                if (target == null || ReferenceEquals(target, obj))
                {
                    break;
                }
                obj = target;
            }
            return (T)obj;
        }
    }
}
