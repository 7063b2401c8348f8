/*
 * Reports a 64-bit process when pointer size is eight bytes.
 */
using System;

namespace Obrotro.Portica.Util
{
    static class Environment
    {
        public static bool Is64BitProcess
        {
            get { return IntPtr.Size == 8; }
        }
    }
}
