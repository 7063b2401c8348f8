using System;
using System.Runtime.InteropServices;

namespace Ralrelia.Guest.Core.Services.Vds.Interfaces
{
    /// <summary>
    /// COM interface of a running VDS operation. Wait fills the VDS_ASYNC_OUTPUT that output
    /// points to; QueryStatus returns the percentage done, with the operation's HRESULT in
    /// hrResult.
    /// </summary>
    [ComImport, Guid("d5d23b6d-5a55-4492-9889-397a3c2d2dbc"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVdsAsync
    {
        void Cancel();
        void Wait(out int hrResult, IntPtr output);
        uint QueryStatus(out int hrResult);
    }
}
