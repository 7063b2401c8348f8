using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Ralrelia.Guest.Core.Marshallers;
using Ralrelia.Guest.Core.Services.Vds.Enums;

namespace Ralrelia.Guest.Core.Services.Vds.Interfaces
{
    /// <summary>
    /// COM interface of a volume (Windows 7 and later); member order follows the native vtable.
    /// </summary>
    [ComImport, Guid("6788faf9-214e-4b85-ba59-266953616e09"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVdsVolumeMF3
    {
        /// <summary>
        /// Here count is uint, unlike the int counts in the other VDS interfaces.
        /// </summary>
        void QueryVolumeGuidPathnames([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 1)] out string[] paths, out uint count);
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(WindsorCustomMarshaller<IVdsAsync, Task>))]
        Task FormatEx2([MarshalAs(UnmanagedType.LPWStr)] string fileSystemTypeName, ushort fileSystemRevision, uint desiredUnitAllocationSize, [MarshalAs(UnmanagedType.LPWStr)] string label, FormatOptions options);
        void OfflineVolume();
    }
}
