using System.Linq;

namespace Ralrelia.Guest.Core.Utilities
{
    public static class UncPath
    {
        /// <summary>
        /// Joins the parts with single backslashes, whatever separators they begin or end with,
        /// keeping the start of the first: (@"\\server\share\", @"Layers\App\", "a.vhd") gives
        /// @"\\server\share\Layers\App\a.vhd".
        /// </summary>
        public static string Combine(params string[] parts)
        {
            return string.Join(@"\", parts.Select((part, i) => i == 0 ? part.TrimEnd('\\', '/') : part.Trim('\\', '/')).Where(part => part.Length > 0));
        }
    }
}
