using System.Runtime.InteropServices;

namespace Ralrelia.Guest.Core.Services.Vds.Interfaces
{
    /// <summary>
    /// COM enumerator of VDS objects. Next returns S_FALSE (1) once no object is left.
    /// </summary>
    [ComImport, Guid("118610b7-8d94-4030-b5b8-500889788e4e"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEnumVdsObject
    {
        [PreserveSig]
        int Next(uint count, [MarshalAs(UnmanagedType.IUnknown)] out object item, out uint fetched);
    }
}
