using System.Collections.Generic;

namespace Ralrelia.Guest.LayeringService.Services.OemDrivers
{
    /// <summary>
    /// Updates the registry references to OEM driver files.
    /// </summary>
    public interface IOemRegistryUpdater
    {
        void UpdateKey(string keyName, List<OemFileInfo> files2Boot);

        void ScanKeyAfterUpgrade(string keyName);
    }
}
