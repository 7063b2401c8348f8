using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Ralrelia.Guest.Core.Marshallers;
using Ralrelia.Guest.Core.Services.Vds.Enums;
using Ralrelia.Guest.Core.Services.Vds.Structs;

namespace Ralrelia.Guest.Core.Services.Vds.Interfaces
{
    /// <summary>
    /// COM interface of a pack of disks; member order follows the native vtable up to the last member
    /// used. QueryVolumes and QueryDisks are read through VdsInterfaceExtensions.
    /// </summary>
    [ComImport, Guid("3b69d7f5-9d94-4648-91ca-79939ba263bf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVdsPack
    {
        void GetProperties(IntPtr packProperties);
        IVdsProvider GetProvider();
        void QueryVolumes(out IEnumVdsObject volumes);
        void QueryDisks(out IEnumVdsObject disks);
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(WindsorCustomMarshaller<IVdsAsync, Task<VdsVolume>>))]
        Task<VdsVolume> CreateVolume(VolumeType type, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] InputDisk[] disks, int count, uint stripeSize);
        void AddDisk(Guid diskId, PartitionStyle style, [MarshalAs(UnmanagedType.Bool)] bool asHotSpare);
    }
}
