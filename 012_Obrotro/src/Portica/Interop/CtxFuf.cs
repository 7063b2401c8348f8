/*
 * Declares the native call that records a feature-usage flag for a session, and maps the session
 * features reported here onto FUF_FLAG numbers, which are then passed as that call's flag
 * argument.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Obrotro.Portica.Interop
{
    static class CtxFuf
    {
        /// <summary>
        /// The native int result is returned unchanged, so the caller has to interpret it.
        /// </summary>
        [DllImport("CtxFeatureUF.dll", EntryPoint = "SetFeatureUsageFlag")]
        public static extern int CtxFufSetFeatureUsageFlag(UInt32 sessionId, UInt32 flag);

        /// <summary>
        /// The session features Portica reports, under their FUF_FLAG numbers.
        /// </summary>
        public enum _CTX_FEATURE_USAGE_FLAG : uint
        {
            /// <summary>
            /// Each value is copied from FUF_FLAG when compiled, so renumbering FUF_FLAG changes
            /// what is sent.
            /// </summary>
            CTX_DTCR_HDX_DIRECT = FUF_FLAG.FUF_HOSTCORE_DIRECT_INTERNAL,
            CTX_DTCR_HIGHDEF = FUF_FLAG.FUF_HOSTCORE_DIRECT_EXTERNAL,
            CTX_DTCR_USING_TLS = FUF_FLAG.FUF_HOSTCORE_TLS,
            CTX_DTCR_TRIPLE_HOP = FUF_FLAG.FUF_HOSTCORE_RENDEZVOUS,
            CTX_DTCR_XPERIENCE_TCP = FUF_FLAG.FUF_HOSTCORE_TCP,
            CTX_DTCR_XPERIENCE_UDP = FUF_FLAG.FUF_HOSTCORE_EDT
        }
    }
}
