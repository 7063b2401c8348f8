using System;
using System.Runtime.InteropServices;
using Ralrelia.Guest.Core.Services.Vds.Enums;
using Ralrelia.Guest.Core.Services.Vds.Structs;

namespace Ralrelia.Guest.Core.Services.Vds.Interfaces
{
    /// <summary>
    /// COM interface of a disk; member order follows the native vtable.
    /// </summary>
    [ComImport, Guid("07e5c822-f00c-47a1-8fce-b244da56fd06"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVdsDisk
    {
        DiskProperties GetProperties();
        VdsPack GetPack();
        void GetIdentificationData(IntPtr lunInformation);
        /// <summary>
        /// The count out-parameter at index 1 sizes the returned extents array during marshalling.
        /// </summary>
        void QueryExtents([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] out DiskExtent[] extents, out int count);
        void ConvertStyle(PartitionStyle style);
        void SetFlags(DiskFlags flags);
        void ClearFlags(DiskFlags flags);
    }
}
