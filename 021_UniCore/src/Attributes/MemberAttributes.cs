using System;
using System.Linq;
using System.Reflection;

namespace Uni.Core.Attributes
{
    /// <summary>
    /// Reads the attributes that drive the registry views and the container facilities.
    /// </summary>
    internal static class MemberAttributes
    {
        public static T Get<T>(this ICustomAttributeProvider member) where T : Attribute
        {
            return member?.GetCustomAttributes(typeof(T), true).OfType<T>().FirstOrDefault();
        }
    }
}
