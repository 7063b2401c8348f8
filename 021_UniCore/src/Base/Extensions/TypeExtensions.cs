using System;
using System.Collections.Generic;
using System.Linq;

namespace Uni.Core.Base.Extensions
{
    public static class TypeExtensions
    {
        /// <summary>
        /// The name with generic arguments written as in C#, e.g. List&lt;String&gt;.
        /// </summary>
        public static string PrettyName(this Type type) => Pretty(type, t => t.Name);

        public static string PrettyFullName(this Type type) => Pretty(type, t => t.FullName ?? t.Name);

        /// <summary>
        /// The type, then each of its base types.
        /// </summary>
        public static IEnumerable<Type> GetAncestry(this Type type)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                yield return t;
            }
        }

        private static string Pretty(Type type, Func<Type, string> name)
        {
            if (!type.IsGenericType)
            {
                return name(type);
            }
            var definition = name(type.GetGenericTypeDefinition());
            var tick = definition.IndexOf('`');
            return (tick < 0 ? definition : definition.Substring(0, tick)) + "<" + type.GetGenericArguments().Select(t => Pretty(t, name)).ToStringWithSeparator() + ">";
        }
    }
}
