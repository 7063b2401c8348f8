namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// The configuration of the layering filter driver, kept in its registry keys.
    /// </summary>
    public interface IUnifltrConfigurationService
    {
        int MaximumConfiguredVolumes();

        void ConfigureVdiUserDisk(string uepLabel);

        void ConfigureDisk(int configNumber, long layerId, int revNum, string label, int priority, bool isUserDisk);

        void SetVolumeUnmountedFlag(int configNumber, int flag);

        bool IsVolumeUnmounted(int configNumber);

        void SetPackagePriority(int configNumber, int priority);

        void ClearConfiguredVolumes();

        void ClearAllRestrictedUsers();

        void ClearARestrictedUsersVolumes(string sid);

        void AddAllowedPackage(string sid, long packageId, int revision);

        bool IsRestrictedUser(string sid);

        void RescanVolumes(int volumeCount);
    }
}
