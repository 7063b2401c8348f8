using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Obrotro.Portica.Interop
{
    static class CtxFuf
    {
        /// <summary>
        /// Gets the session id and a flag; the int result comes straight from the native call and
        /// is not checked here.
        /// </summary>
        [DllImport("CtxFeatureUF.dll", EntryPoint = "SetFeatureUsageFlag")]
        public static extern int CtxFufSetFeatureUsageFlag(UInt32 sessionId, UInt32 flag);
    }
}
