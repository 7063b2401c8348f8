using System;

namespace Uni.Core.Base
{
    public static class Guard
    {
        /// <summary>
        /// Null throws ArgumentNullException and empty throws ArgumentException. Whitespace passes.
        /// </summary>
        public static void ArgumentNotNullOrEmpty(string value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
            if (value.Length == 0)
            {
                throw new ArgumentException("The value must not be empty.", name);
            }
        }
    }
}
