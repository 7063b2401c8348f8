using System.Runtime.InteropServices;

namespace Ralrelia.Guest.Core.Services.Vds.Interfaces
{
    /// <summary>
    /// COM interface that brings a disk online or offline.
    /// </summary>
    [ComImport, Guid("90681b1d-6a7f-48e8-9061-31b7aa125322"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVdsDiskOnline
    {
        void Online();
        void Offline();
    }
}
