using System.Collections.Generic;
using System.IO;
using System.Linq;
using Uni.Core.Interfaces;

namespace Uni.Core.LayerAnalysis
{
    /// <summary>
    /// Expands paths whose folder and file names may hold the wildcards * and ?.
    /// </summary>
    public interface IPathService
    {
        /// <summary>
        /// The existing files and folders the pattern names, e.g. every
        /// Packages\*\AC\TokenBroker folder.
        /// </summary>
        IEnumerable<string> GetPathMatches(string pattern);

        List<string> FindMatching(string pattern);
    }

    public class PathService : IPathService
    {
        private static readonly char[] Wildcards = { '*', '?' };
        private readonly IFileService _fileService;

        public PathService(IFileService fileService)
        {
            _fileService = fileService;
        }

        public IEnumerable<string> GetPathMatches(string pattern)
        {
            var root = Path.GetPathRoot(pattern);
            // "C:\Users\*\AppData" gives root "C:\" and names Users, *, AppData. Doubled
            // separators leave empty names, which are dropped.
            var names = pattern.Substring(root.Length).Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, System.StringSplitOptions.RemoveEmptyEntries);
            IEnumerable<string> matches = new[] { root };
            for (var i = 0; i < names.Length; i++)
            {
                var name = names[i];
                var last = i == names.Length - 1;
                // Only folders carry on to the next name. ToList searches each level once, instead
                // of re-running every lookup on each enumeration.
                matches = matches.Where(_fileService.DirectoryExists).SelectMany(folder => Expand(folder, name, last)).ToList();
            }
            // A pattern with no names after its root returns the root without checking that it
            // exists.
            return matches;
        }

        public List<string> FindMatching(string pattern) => GetPathMatches(pattern).ToList();

        private IEnumerable<string> Expand(string folder, string name, bool last)
        {
            // A name without wildcards is checked directly instead of listing the folder.
            if (name.IndexOfAny(Wildcards) < 0)
            {
                var path = Path.Combine(folder, name);
                // Only the last name may be a file; names before it must be folders.
                return (last ? Exists(path) : _fileService.DirectoryExists(path)) ? new[] { path } : new string[0];
            }
            var folders = _fileService.GetDirectories(folder, name, SearchOption.TopDirectoryOnly);
            // For the last name, matching folders come before matching files.
            return last ? folders.Concat(_fileService.DirectoryGetFiles(folder, name, SearchOption.TopDirectoryOnly)) : folders;
        }

        private bool Exists(string path) => _fileService.DirectoryExists(path) || _fileService.FileExistsAndCanRead(path);
    }

    /// <summary>
    /// Registered with the layering service's components; it has no members yet.
    /// </summary>
    public interface IRuleSerializationService
    {
    }

    public class RuleSerializationService : IRuleSerializationService
    {
    }
}
