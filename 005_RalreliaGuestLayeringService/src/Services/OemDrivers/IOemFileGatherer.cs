using System.Collections.Generic;

namespace Ralrelia.Guest.LayeringService.Services.OemDrivers
{
    /// <summary>
    /// Gathers the OEM driver files under a root, by package.
    /// </summary>
    public interface IOemFileGatherer
    {
        void GatherFiles(string rootPath, int packageId);

        /// <summary>
        /// The drivers no package claims, by OEM number.
        /// </summary>
        IReadOnlyDictionary<int, OemFileInfo> ResolveUnclaimedDrivers();
    }
}
