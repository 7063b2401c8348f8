using System.Runtime.InteropServices;
using Ralrelia.Guest.Core.Services.Vds.Structs;

namespace Ralrelia.Guest.Core.Services.Vds.Interfaces
{
    /// <summary>
    /// COM interface with the second version of the volume properties; GetProperties2 without arguments
    /// (VdsInterfaceExtensions) reads them and frees the unique ID block.
    /// </summary>
    [ComImport, Guid("72ae6713-dcbb-4a03-b36b-371f6ac6b53d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVdsVolume2
    {
        void GetProperties2(out NativeVolumeProperties2 properties);
    }
}
