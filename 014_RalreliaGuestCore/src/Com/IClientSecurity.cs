/*
 * COM interface for reading and setting the authentication blanket on a proxy and for copying
 * proxies. It is declared IUnknown-based, so the methods bind to vtable slots in declaration
 * order, and that order must stay as written.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Ralrelia.Guest.Core.Com
{
    [ComImport, Guid("0000013D-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IClientSecurity
    {
        /// <summary>
        /// The values come back as out parameters. Without PreserveSig, a failing HRESULT is raised
        /// as an exception.
        /// </summary>
        void QueryBlanket([MarshalAs(UnmanagedType.IUnknown)] Object proxy, out RpcAuthenticationService authenticationService, out RpcAuthorizationService authorizationService, IntPtr serverPrincipleName, out RpcAuthenticationLevel authenticationLevel, out RpcImpersonationLevel impersonationLevel, out IntPtr authInfo, out OleAuthenticationCapabilities capabilities);

        void SetBlanket(IntPtr proxy, RpcAuthenticationService authenticationService, RpcAuthorizationService authorizationService, [MarshalAs(UnmanagedType.LPWStr)] String serverPrincipleName, RpcAuthenticationLevel authenticationLevel, RpcImpersonationLevel impersonationLevel, IntPtr authInfo, OleAuthenticationCapabilities capabilities);

        [return: MarshalAs(UnmanagedType.IUnknown)]
        Object CopyProxy([MarshalAs(UnmanagedType.IUnknown)] object proxy);

    }
}
