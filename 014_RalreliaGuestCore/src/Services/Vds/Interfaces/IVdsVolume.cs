using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Ralrelia.Guest.Core.Marshallers;
using Ralrelia.Guest.Core.Services.Vds.Structs;

namespace Ralrelia.Guest.Core.Services.Vds.Interfaces
{
    /// <summary>
    /// COM interface of a volume; member order follows the native vtable up to the last member used.
    /// QueryPlexes is read through VdsInterfaceExtensions.
    /// </summary>
    [ComImport, Guid("88306bb2-e71f-478c-86a2-79da200a0f11"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVdsVolume
    {
        VolumeProperties GetProperties();
        VdsPack GetPack();
        void QueryPlexes(out IEnumVdsObject plexes);
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(WindsorCustomMarshaller<IVdsAsync, Task>))]
        Task Extend([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] InputDisk[] disks, int count);
    }
}
