using System;

namespace Obrotro.Utils.Kernel32
{
    public static class Dll
    {
        /// <summary>
        /// Loads a native DLL, throwing ApplicationException with the Win32 error when it cannot
        /// be loaded.
        /// </summary>
        public static IntPtr LoadWin32Library(string path)
        {
            IntPtr module = Kernel32.LoadLibrary(path);
            if (module == IntPtr.Zero)
            {
                Error err = Error.Last;
                throw new ApplicationException(String.Format("LoadLibrary {0} Error:{1} {2}", path, err.Code, err.Text));
            }
            return module;
        }

        public static IntPtr GetProcAddress(IntPtr module, string procName)
        {
            return Kernel32.GetProcAddress(module, procName);
        }
    }
}
