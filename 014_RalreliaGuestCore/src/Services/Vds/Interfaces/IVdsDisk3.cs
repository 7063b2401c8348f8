using System;
using System.Runtime.InteropServices;
using Ralrelia.Guest.Core.Services.Vds.Structs;

namespace Ralrelia.Guest.Core.Services.Vds.Interfaces
{
    /// <summary>
    /// COM interface of a disk (Windows 7 and later); member order follows the native vtable.
    /// </summary>
    [ComImport, Guid("8f4b2f5d-ec15-4357-992f-473ef10975b9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVdsDisk3
    {
        void GetProperties2(IntPtr diskProperties);
        /// <summary>
        /// Free extents aligned to align bytes, 0 for the default alignment.
        /// </summary>
        void QueryFreeExtents(uint align, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] out DiskFreeExtent[] extents, out int count);
    }
}
