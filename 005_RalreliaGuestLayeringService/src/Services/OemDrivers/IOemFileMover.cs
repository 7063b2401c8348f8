using System.Collections.Generic;

namespace Ralrelia.Guest.LayeringService.Services.OemDrivers
{
    /// <summary>
    /// Moves OEM driver files to the numbers they take in the target.
    /// </summary>
    public interface IOemFileMover
    {
        void MoveOemFiles(string srcRootPath, string targetRootPath, IEnumerable<OemFileInfo> infFiles, IReadOnlyDictionary<int, OemFileInfo> collection);
    }
}
