using System.Runtime.InteropServices;

namespace Ralrelia.Guest.Core.Services
{
    /// <summary>
    /// The header of STORAGE_DEPENDENCY_INFO; its entries follow it in the buffer. A class, so
    /// that Marshal.PtrToStructure can fill an instance.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class StorageDependencyInfo
    {
        public StorageDependencyInfoVersion Version;
        public uint NumberEntries;
    }

    /// <summary>
    /// STORAGE_DEPENDENCY_INFO_TYPE_2: one disk or file that a virtual disk depends on.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public class StorageDependencyInfoType2
    {
        public DependentDiskFlag DependencyTypeFlags;
        public uint ProviderSpecificFlags;
        public VirtualStorageType VirtualStorageType;
        public uint AncestorLevel;
        public string DependencyDeviceName;
        public string HostVolumeName;
        public string DependentVolumeName;
        public string DependentVolumeRelativePath;
    }
}
