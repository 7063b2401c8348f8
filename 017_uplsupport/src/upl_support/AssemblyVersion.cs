/*
 * Reads the running assembly's file version once and caches it, both as the raw string and as a
 * parsed Version, so later calls skip the file lookup.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace upl_support

{
    class AssemblyVersion
    {
        private static Version _assemblyVersion;
        private static string _assemblyString;

        public static Version Get()
        {
            if (_assemblyVersion == null)
            {
                // Parses the cached string; a missing or non-numeric file version makes the
                // Version constructor throw, and then nothing is cached.
                _assemblyVersion = new Version(GetString());
            }
            return _assemblyVersion;
        }

        /// <returns>ProductVersion for this executing assembly.</returns>
        /// <remarks> This is set in the AssemblyInfo.cs file in the project root.</remarks>
        public static string GetString()
        {
            if (_assemblyString == null)
            {
                var thisFile = Assembly.GetExecutingAssembly().Location;
                // Reads the FileVersion field of the file's version resource.
                _assemblyString = FileVersionInfo.GetVersionInfo(thisFile).FileVersion;
            }
            return _assemblyString;
        }
    }
}
