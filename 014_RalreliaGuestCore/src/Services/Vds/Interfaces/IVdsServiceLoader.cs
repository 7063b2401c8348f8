using System.Runtime.InteropServices;

namespace Ralrelia.Guest.Core.Services.Vds.Interfaces
{
    /// <summary>
    /// COM interface of the VDS loader class; LoadService without arguments (VdsInterfaceExtensions)
    /// loads the local service and waits until it is ready.
    /// </summary>
    [ComImport, Guid("e0393303-90d4-4a97-ab71-e9b671ee2729"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVdsServiceLoader
    {
        /// <summary>
        /// A null machine name loads the service of this machine.
        /// </summary>
        void LoadService([MarshalAs(UnmanagedType.LPWStr)] string machineName, out IVdsService service);
    }
}
