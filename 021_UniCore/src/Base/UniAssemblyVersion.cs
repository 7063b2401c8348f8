using System.Diagnostics;
using System.Reflection;

namespace Uni.Core.Base
{
    public static class UniAssemblyVersion
    {
        /// <summary>
        /// The file version of the program that is running.
        /// </summary>
        public static string Get()
        {
            var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly();
            return FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion;
        }
    }
}
