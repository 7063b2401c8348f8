/*
 * Sets the impersonation level on the COM proxy for interface T of an object. It takes the
 * object's IUnknown and queries it for T's GUID. It then calls IClientSecurity.SetBlanket on that
 * interface pointer, with defaults for everything except the level. Nested scopes release each
 * pointer and wrapper in reverse order of acquisition, and the same object is returned for
 * chaining.
 */
using System;
using Uni.Core.Base;
using Ralrelia.Guest.Core.Services.Interfaces;

namespace Ralrelia.Guest.Core.Com
{
    public static class ComExtensions
    {
        public static T SetComProxyImpersonationLevel<T>(this IMarshal marshal, T obj, RpcImpersonationLevel level)
            where T : class
        {
            using (var unknown = ScopedAction.Create(marshal.GetIUnknownForObject(obj), p => { marshal.Release(p); }))
            {
                // typeof(T).GUID is the interface identifier, so the blanket is set on the proxy
                // for that specific interface rather than on IUnknown.
                var iid = typeof(T).GUID;
                marshal.QueryInterface(unknown.Value, ref iid, out var iface);

                using (ScopedAction.Create(iface, p => { marshal.Release(p); }))
                {
                    using (var security = ScopedAction.Create(
                        (IClientSecurity)marshal.GetObjectForIUnknown(iface),
                        s => { marshal.ReleaseComObject(s); }))
                    {
                        // The first argument is the queried interface pointer, so only the proxy
                        // for T has its impersonation level changed.
                        security.Value.SetBlanket(
                            iface,
                            RpcAuthenticationService.Default,
                            RpcAuthorizationService.Default,
                            null,
                            RpcAuthenticationLevel.Default,
                            level,
                            IntPtr.Zero,
                            OleAuthenticationCapabilities.Default);
                    }
                }
            }

            return obj;
        }
    }
}
