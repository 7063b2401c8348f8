using System.Runtime.InteropServices;
using Ralrelia.Guest.Core.Services.Vds.Structs;

namespace Ralrelia.Guest.Core.Services.Vds.Interfaces
{
    /// <summary>
    /// Callback that VDS calls with batches of notifications once it is passed to Advise.
    /// </summary>
    [ComImport, Guid("8326cd1d-cf59-4936-b786-5efc08798e25"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVdsAdviseSink
    {
        [PreserveSig]
        int OnNotify(int notificationCount, [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] Notification[] notifications);
    }
}
