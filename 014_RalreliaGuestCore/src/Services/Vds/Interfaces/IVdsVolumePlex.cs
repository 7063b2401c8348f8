/*
 * Declares a COM interface over a volume plex that reads the plex's properties and its owning
 * volume, lists its disk extents, and starts a repair that a custom marshaller returns as a Task.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Ralrelia.Guest.Core.Marshallers;
using Ralrelia.Guest.Core.Services.Vds.Structs;

namespace Ralrelia.Guest.Core.Services.Vds.Interfaces
{
    [ComImport, Guid("4daa0135-e1d1-40f1-aaa5-3cc1e53221c3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVdsVolumePlex
    {
        VolumePlexProperties GetProperties();
        VdsVolume GetVolume();
        /// <summary>
        /// The extents array is sized from the count parameter, because SizeParamIndex is 1.
        /// </summary>
        void QueryExtents([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] out DiskExtent[] extents, out int count);
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(WindsorCustomMarshaller<IVdsAsync, Task>))]
        Task Repair([MarshalAs(UnmanagedType.LPArray)] InputDisk[] disks, int count);
    }
}
