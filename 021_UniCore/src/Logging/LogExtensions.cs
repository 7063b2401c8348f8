using System;
using log4net;

namespace Uni.Core.Logging
{
    public static class LogExtensions
    {
        /// <summary>
        /// Builds the message only when debug logging is on.
        /// </summary>
        public static void Debug(this ILog log, Func<string> message)
        {
            if (log.IsDebugEnabled)
            {
                log.Debug(message());
            }
        }
    }
}
