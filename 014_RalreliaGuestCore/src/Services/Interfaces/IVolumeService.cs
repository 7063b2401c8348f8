using System.Collections.Generic;
using Microsoft.Win32.SafeHandles;

namespace Ralrelia.Guest.Core.Services.Interfaces
{
    /// <summary>
    /// The numbers 0 to 3 match the values stored for NtfsDisable8Dot3NameCreation, so they must
    /// not be renumbered.
    /// </summary>
    public enum ShortFileNameMode
    {
        /// <summary>
        /// Short file names are present for all volumes
        /// </summary>
        EnabledForAllVolumes = 0,

        /// <summary>
        /// Short file names are not present for all volumes
        /// </summary>
        DisabledForAllVolumes = 1,

        /// <summary>
        /// Use the NtfsDisable8Dot3NameCreation value per each volume
        /// </summary>
        SetPerVolume = 2,

        /// <summary>
        /// Disabled for all volumes expect the System drive.
        /// </summary>
        DisabledOnAllButSystemVolume = 3,

        /// <summary>
        /// The mode in which a new volume takes the setting of the installation's volume.
        /// </summary>
        DISABLE_FOR_INSTALL_DIR = SetPerVolume
    }

    /// <summary>
    /// Volume methods take volume paths; EnumerateVolumesOnDrive instead takes a physical device
    /// path.
    /// </summary>
    public interface IVolumeService
    {
        /// <summary>
        /// The mount point is optional and defaults to null.
        /// </summary>
        string Mount(string volumePath, string mountPoint = null);

        void Unmount(string mountPoint);

        IEnumerable<string> EnumerateVolumes();
        string GetLabel(string volumePath);
        void SetLabel(string volumePath, string label);
        IEnumerable<string> GetMountPoints(string volumePath);
        IEnumerable<string> EnumerateVolumesOnDrive(string physicalDevicePath);
        void RemoveVolumeFromCache(string volumePath);
        void EnableShortFileNames(string volumePath, bool shouldEnable);
        bool AreShortFileNamesEnabled(string volumePath);
        ShortFileNameMode GetShortFileNameMode();
        PhysicalDriveInfo GetPhysicalDriveInfo(string volumePath);
        string NormalizeMountPath(string mountPath);
        string GetVolumePathName(string path);
        /// <summary>
        /// Follows the Try pattern: the return value says whether driveLetter was set.
        /// </summary>
        bool TryGetFreeDriveLetter(out string driveLetter);
        void Online(string volumePath);
    }
}
