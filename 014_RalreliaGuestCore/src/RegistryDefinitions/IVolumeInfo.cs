/*
 * Declares a registry-mapped record for one user volume, in which each property stands for one
 * value and is typed as a string, int, byte array or long. The three long members carry the QWord
 * value-kind attribute, so they are stored as 64-bit registry values.
 */
using System;
using Microsoft.Win32;
using Uni.Core.Services.Win32Registry;
using Ralrelia.Guest.Core.Services;

namespace Ralrelia.Guest.Core.RegistryDefinitions
{
   /// <summary>
    /// This class defines the devices export under the registry key  "HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\services\\unifltr\\UserVolumes"
    /// </summary>
    public interface IVolumeInfo
    {
        string UserVolume { get; set; }
        string Name { get; set; }
        int Priority { get; set; }
        int Type { get; set; }
        byte[] Writeable { get; set; }
        int ManageddiskCount { get; set; }
        int DependentVolumeCount { get; set; }
        int Version { get; set; }
        int VtVolume { get; set; }
        int RtId { get; set; }
        [RegistryValueAttribute(RegistryValueKind.QWord)]
        long RtPackage { get; set; }
        int RtBranch { get; set; }
        int Disk0 { get; set; }
        int Unmounted { get; set; }
        [RegistryValueAttribute(RegistryValueKind.QWord)]
        long DepPackage0 { get; set; }
        [RegistryValueAttribute(RegistryValueKind.QWord)]
        long DepPackage1 { get; set; }
        int DepBranch0 { get; set; }
        int DepRepId0 { get; set; }
        int DepBranch1 { get; set; }
        int DepRepId1 { get; set; }
        int DepVolume0 { get; set; }
        int DepVolume1 { get; set; }
    }
}
