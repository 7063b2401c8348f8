using System;
using Ralrelia.Guest.Core.Services;

namespace Ralrelia.Guest.LayeringService.Utilities
{
    /// <summary>
    /// Impersonates the client of the RPC call this thread serves (rpcrt4 RpcImpersonateClient)
    /// until disposed (RpcRevertToSelf).
    /// </summary>
    public sealed class RpcClientImpersonation : IDisposable
    {
        private readonly INativeMethods _nativeMethods;

        /// <summary>
        /// A failure throws a Win32Exception with the RPC status.
        /// </summary>
        public RpcClientImpersonation(INativeMethods nativeMethods)
        {
            _nativeMethods = nativeMethods;
            // A null binding handle means the call the thread is serving.
            var status = _nativeMethods.RpcImpersonateClient(IntPtr.Zero);
            if (status != 0)
            {
                NativeMethodLogger.LogWin32ErrorAndThrow(status, "Could not impersonate the RPC client");
            }
        }

        public void Dispose()
        {
            var status = _nativeMethods.RpcRevertToSelf();
            if (status != 0)
            {
                NativeMethodLogger.LogWin32Error(status, "Could not revert to self from the RPC client");
            }
        }
    }
}
