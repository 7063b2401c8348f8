/*
 * Reads and writes driver configuration under three HKLM service keys, unifltr, UniService and
 * unikcdrv, through typed key wrappers; most of the work is on unikcdrv's per-volume entries,
 * addressed by configuration number. Each public method opens the key it needs, changes it and
 * disposes it, so no state is kept between calls. ConfigureVdiUserDisk writes the single-volume
 * mode values and, when given a label, fills volume 0 as the user disk through ConfigureDisk. The
 * other methods adjust, query or remove single volume and restricted-user entries.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using Microsoft.Win32;
using Uni.Core.Base;
using Uni.Core.Contract;
using Ralrelia.Guest.Core.RegistryDefinitions;
using Ralrelia.Guest.LayeringService.Interfaces;
using Ralrelia.Guest.Core.Services.Interfaces;
using Uni.Core.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services
{
    public class UnifltrConfigurationService : IUnifltrConfigurationService
    {
        private readonly IWindowsServiceControl _serviceControl;
        public const int DefaultMaximumConfiguredVolumes = 1279;
        private readonly IRegistryRoot _registryRoot;
        private readonly IMachineIdentityService _machineIdentity;
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.
            MethodBase.GetCurrentMethod().DeclaringType);

        public UnifltrConfigurationService(IWindowsServiceControl serviceControl, IRegistryRoot registryRoot,
            IMachineIdentityService machineIdentity)
        {
            _serviceControl = serviceControl;
            _registryRoot = registryRoot;
            _machineIdentity = machineIdentity;
        }

        /// <summary>
        /// Opens the service key with read-write access by default and wraps it; the three helpers
        /// differ only in key path and wrapper type.
        /// </summary>
        private IUnifltrKey OpenUniFltr(RegistryKeyPermissionCheck permission = RegistryKeyPermissionCheck.ReadWriteSubTree)
        {
            return _registryRoot.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\services\unifltr", permission).As<IUnifltrKey>(true);
        }

        private IUniserviceKey OpenUniservice(RegistryKeyPermissionCheck permission = RegistryKeyPermissionCheck.ReadWriteSubTree)
        {
            return _registryRoot.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\services\UniService", permission).As<IUniserviceKey>(true);
        }

        private IUnikcdrvKey OpenUniKc(RegistryKeyPermissionCheck permission = RegistryKeyPermissionCheck.ReadWriteSubTree)
        {
            return _registryRoot.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\services\unikcdrv", permission).As<IUnikcdrvKey>(true);
        }

        /// <summary>
        /// Returns the volume limit stored under unikcdrv, or 1279 when the value is null or
        /// reading it throws.
        /// </summary>
        public int MaximumConfiguredVolumes()
        {
            int? maximumConfiguredVolumes = null;
            try
            {
                using (var unikc = OpenUniKc(RegistryKeyPermissionCheck.ReadSubTree))
                {
                    maximumConfiguredVolumes = unikc.MaximumVolumeCount;
                }
            }
            catch (Exception ex)
            {
                Log.WarnFormat("Could not read MaximumVolumeCount, using default {0}: {1}", 
                    DefaultMaximumConfiguredVolumes, ex);
            }
            return maximumConfiguredVolumes ?? DefaultMaximumConfiguredVolumes;
        }

        /// <summary>
        /// Sets unifltr to manual start and writes the run mode, machine state and the device,
        /// volume and machine-config values. It then configures volume 0 as the user disk with a
        /// fixed layer id, revision 1 and priority -1. With a null or empty label, the values above
        /// are still written but no volume entry is.
        /// </summary>
        public void ConfigureVdiUserDisk(string uepLabel)
        {
            _serviceControl.SetStartType("unifltr", ServiceStartMode.Manual);
            using (var unifltr = OpenUniFltr(RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                unifltr.RunMode = 1;
            }

            using (var uniservice = OpenUniservice(RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                uniservice.MachineState = 1;
            }

            using (var unikc = OpenUniKc(RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                unikc.DeviceCount = 1;
                unikc.VolumeCount = 1;
                unikc.MachineConfig.State = 1;
            }

            if (string.IsNullOrEmpty(uepLabel))
            {
                Log.InfoFormat("No User Layer label, configuring unifltr and unikcdrv for a default, nonpersistent UEP");
                return;
            }
            Log.InfoFormat("Configuring unifltr and unikcdrv: user disk {0}", uepLabel);
            ConfigureDisk(0, 6056574976L, 1, uepLabel, -1, true);
        }

        /// <summary>
        /// Fills every value of the volume entry at configNumber. Application disks get four zero
        /// bytes for Writeable and type 5. User disks get {1,0,0,0} and a type chosen by the
        /// elastic layer mode: 6 for native or ghost streaming and 3 otherwise. The remaining
        /// dependency and branch values are the same for both kinds.
        /// </summary>
        public void ConfigureDisk(int configNumber, long layerId, int revNum, string label, int priority, bool isUserDisk)
        {
            if (!isUserDisk)
            {
                Log.InfoFormat("Configure application disk {0}: {1}", configNumber, label);
            }
            else
            {
                Log.InfoFormat("Configure user disk {0}: {1}", configNumber, label);
            }
            using (var unikc = OpenUniKc())
            {
                var volume = unikc.Volumes[configNumber];
                volume.Name = label;
                volume.Priority = priority;
                volume.RtId = revNum;
                volume.RtPackage = layerId;
                volume.Unmounted = 0; // "volume is mounted"
                if (!isUserDisk)
                {
                    volume.Writeable = new byte[4];
                    volume.Type = 5;
                }
                else
                {
                    volume.Writeable = new byte[] {1, 0, 0, 0};
                    if (_machineIdentity.ElasticLayerMode == ElasticLayerMode.NativeStreaming
                        || _machineIdentity.ElasticLayerMode == ElasticLayerMode.GhostStreaming)
                    {
                        volume.Type = 6;
                    }
                    else
                    {
                        volume.Type = 3;
                    }
                }
                volume.DependentVolumeCount = 0;
                volume.Disk0 = 0;
                volume.ManageddiskCount = 1;
                volume.RtBranch = 0;
                volume.UserVolume = "C";
                volume.Version = 2;
                volume.VtVolume = 0;
                volume.DepBranch0 = 1;
                volume.DepBranch1 = 1;
                volume.DepPackage1 = 0L;
                volume.DepPackage0 = 0L;
                volume.DepRepId0 = 1;
                volume.DepRepId1 = 1;
                volume.DepVolume0 = 2;
                volume.DepVolume1 = 3;
            }
        }

        public void SetVolumeUnmountedFlag(int configNumber, int flag)
        {
            Log.InfoFormat("Set userdisk\\{0} Unmounted: {1}", configNumber, flag);
            using (var unikc = OpenUniKc())
            {
                unikc.Volumes[configNumber].Unmounted = flag;
            }
        }

        /// <summary>
        /// Returns false only when the entry's Unmounted value is 0; any other value counts as
        /// unmounted.
        /// </summary>
        public bool IsVolumeUnmounted(int configNumber)
        {
            using (var unikc = OpenUniKc())
            {
                if (unikc.Volumes[configNumber].Unmounted == 0)
                {
                    return false;
                }
            }
            return true;
        }

        public void SetPackagePriority(int configNumber, int priority)
        {

            using (var unikc = OpenUniKc())
            {
                unikc.Volumes[configNumber].Priority = priority;
            }
        }

        /// <summary>
        /// Removes volume entries from index VolumeCount upward until the first missing index; e.g.
        /// with VolumeCount 2 and entries 0, 1, 2 and 4, only entry 2 is removed, because the loop
        /// stops at the gap at 3.
        /// </summary>
        public void ClearConfiguredVolumes()
        {
            using (var unikc = OpenUniKc())
            {
                // iterate through any remaining Volumes to remove them
                for (int i = unikc.VolumeCount; unikc.Volumes.ContainsKey(i); ++i)
                {
                    unikc.Volumes.Remove(i);
                }
            }
        }

        public void ClearAllRestrictedUsers()
        {
            using (var unikc = OpenUniKc())
            {
                unikc.RestrictedUserList = null;
            }
        }

        public void ClearARestrictedUsersVolumes(string sid)
        {
            using (var unikc = OpenUniKc())
            {
                unikc.RestrictedUserList.Remove(sid);
            }
        }

        /// <summary>
        /// Writes a QWORD under the user's restricted-user entry, named from the package id in hex
        /// and the revision; e.g. packageId 26 and revision 3 give 'AllowPackage1AREV3' with value
        /// 26. Nothing is written when the user has no entry or packageId is 0.
        /// </summary>
        public void AddAllowedPackage(string sid, long packageId, int revision)
        {
            var allowPackageName = $"AllowPackage{packageId:X}REV{revision}";
            using (var unikc = OpenUniKc())
            {
                var tmpKey = unikc.RestrictedUserList[sid] as IRegKey;
                if (tmpKey != null && packageId != 0)
                {
                    tmpKey.SetValue(allowPackageName, packageId, RegistryValueKind.QWord);
                }
            }
        }

        /// <summary>
        /// Returns false when the restricted user list is absent; the key is opened read-only.
        /// </summary>
        public bool IsRestrictedUser(string sid)
        {
            using (var unikc = OpenUniKc(RegistryKeyPermissionCheck.ReadSubTree))
            {
                var restrictedUsers = unikc.RestrictedUserList;
                return restrictedUsers != null && restrictedUsers.ContainsKey(sid);
            }
        }

        /// <summary>
        /// Increments the rescan counter while VolumeCount holds the requested count, and gives
        /// ScopedAction an action that writes the original count back. The logged rescan number is
        /// the counter's new value.
        /// </summary>
        public void RescanVolumes(int volumeCount)
        {
            int rescans;
            using (var unikcdrv = OpenUniKc()) {
                var originalVolumeCount = unikcdrv.VolumeCount;
                using (new ScopedAction(() => unikcdrv.VolumeCount = volumeCount, () => unikcdrv.VolumeCount = originalVolumeCount)) {
                    rescans = ++unikcdrv.RescanVolumes;
                }
            }
            Log.InfoFormat("New volumeCount = {0} : rescans = {1}", volumeCount, rescans);
        }

        /// <summary>
        /// Returns false when the unifltr key is missing or the value is 0.
        /// </summary>
        public bool IsSessionHostElasticLayeringSet()
        {
            using (var unifltr = OpenUniFltr(RegistryKeyPermissionCheck.ReadSubTree))
            {
                return unifltr != null && unifltr.SessionHostElasticLayers != 0;
            }
        }

        /// <summary>
        /// Returns the stored BicTaskId as decimal text, or null when the key is missing, the id is
        /// 0 or reading it throws.
        /// </summary>
        public string GetImageCreationInstanceString()
        {
            try
            {
                using (var uniservice = OpenUniservice(RegistryKeyPermissionCheck.ReadSubTree))
                {
                    if (uniservice != null && uniservice.BicTaskId != 0)
                    {
                        return uniservice.BicTaskId.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WarnFormat("Could not read BicTaskId from registry: {0}", ex);
            }
            return null;
        }
    }
}
