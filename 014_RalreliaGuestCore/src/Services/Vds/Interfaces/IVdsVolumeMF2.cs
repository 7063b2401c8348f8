using System.Runtime.InteropServices;
using Ralrelia.Guest.Core.Services.Vds.Structs;

namespace Ralrelia.Guest.Core.Services.Vds.Interfaces
{
    /// <summary>
    /// COM interface for the file systems a volume can be formatted with; member order follows the
    /// native vtable up to the last member used.
    /// </summary>
    [ComImport, Guid("4dbcee9a-6343-4651-b85f-5e75d74d983c"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVdsVolumeMF2
    {
        [return: MarshalAs(UnmanagedType.LPWStr)]
        string GetFileSystemTypeName();
        void QueryFileSystemFormatSupport([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] out FileSystemFormatSupportProperties[] formats, out int count);
    }
}
