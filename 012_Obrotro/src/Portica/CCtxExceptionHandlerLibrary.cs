using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;

using Microsoft.Win32;

using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;

namespace Obrotro.Portica
{
	/// <summary>
	/// This class wrapper the unmanaged dynamic library implementing create dump process
	/// when an app is crashed.
	/// </summary>
	public class CCtxExceptionHandlerLibrary : CGalretiaExceptionHandlerInterface
	{
	    /// <summary>
		/// Default constructor, try look for the module path from registry, then load the DLL
		/// </summary>
		public CCtxExceptionHandlerLibrary() : 
			base()
		{
			FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
			Int32 nLastError = 0;

			IntPtr module = IntPtr.Zero;

			// A null result means the handler is not configured or its DLL is not on disk. In that
			// case nothing is loaded, the delegates stay null and every wrapper becomes a no-op
			// that returns false.
			FileInfo dllExceptionHandler = GetExceptionHandlerDllFullPath();
            if (null != dllExceptionHandler)
            {
                module = Kernel32.LoadLibrary(dllExceptionHandler.FullName);
                if (IntPtr.Zero == module)
                {
                    nLastError = Marshal.GetLastWin32Error();
                    ft.Log(FunctionTraceLevel.Fail, "LoadLibrary({1}) failed with last error: {0}", nLastError, dllExceptionHandler.FullName);
                    // Any failure before the delegates are assigned leaves all three null, so the
                    // handler is never half-enabled.
                    return;
                }
                IntPtr funcEnableExceptionHandler = Kernel32.GetProcAddress(module, "EnableExceptionHandler");
                if (IntPtr.Zero == funcEnableExceptionHandler)
                {
                    nLastError = Marshal.GetLastWin32Error();
                    ft.Log(FunctionTraceLevel.Fail, "GetProcAddress failed with last error: {0}", nLastError);
                    return;
                }
                IntPtr funcCreateDump = Kernel32.GetProcAddress(module, "CreateDump");
                if (IntPtr.Zero == funcCreateDump)
                {
                    nLastError = Marshal.GetLastWin32Error();
                    ft.Log(FunctionTraceLevel.Fail, "GetProcAddress failed with last error: {0}", nLastError);
                    return;
                }
                IntPtr funcDisableExceptionHandler = Kernel32.GetProcAddress(module, "DisableExceptionHandler");
                if (IntPtr.Zero == funcDisableExceptionHandler)
                {
                    nLastError = Marshal.GetLastWin32Error();
                    ft.Log(FunctionTraceLevel.Fail, "GetProcAddress failed with last error: {0}", nLastError);
                    return;
                }
                // The delegates are only assigned once all three exports have been resolved.
                fnEnableExceptionHandlerDelegate = (EnableExceptionHandlerDelegate)Marshal.GetDelegateForFunctionPointer(funcEnableExceptionHandler, typeof(EnableExceptionHandlerDelegate));
                fnCreateDumpDelegate = (CreateDumpDelegate)Marshal.GetDelegateForFunctionPointer(funcCreateDump, typeof(CreateDumpDelegate));
                fnDisableExceptionHandlerDelegate = (DisableExceptionHandlerDelegate)Marshal.GetDelegateForFunctionPointer(funcDisableExceptionHandler, typeof(DisableExceptionHandlerDelegate));
                // true asks for first-chance (vectored) handling instead of the
                // unhandled-exception filter.
                EnableExceptionHandler(true);
            }
        }

        /// <summary>
        /// Enable exception handler
        /// </summary>
        /// <param name="enableFirstChanceException">If vectored exception handling should be used instead of Unhandled Exception Filtering
        /// VEH would allow invoke our exception handler before exception is dispatched to the stack via SEH</param>
        /// <returns></returns>
        public new bool EnableExceptionHandler(bool enableFirstChanceException)
        {
            // This returns false when the DLL or its exports could not be loaded.
            if (null == fnEnableExceptionHandlerDelegate)
            {
                return false;
            }

            return fnEnableExceptionHandlerDelegate(enableFirstChanceException);
        }

        /// <summary>
        /// CreateDump
        /// </summary>
        /// <param name="createInProcess">In case 'createInProcess' is true. It just only write dump file
        /// of itself's modules. Otherwise, it will mini-dump whole thread of this process and also 
        /// perform the options that you have specified by regiser keys.
        /// </param>
        /// <returns></returns>
        public new bool CreateDump(bool createInProcess)
        {
            if (null == fnCreateDumpDelegate)
            {
                return false;
            }

            return fnCreateDumpDelegate(createInProcess);
        }

        /// <summary>
        /// Disable exception handler
        /// </summary>
        public new void DisableExceptionHandler()
        {
            if (null == fnDisableExceptionHandlerDelegate)
            {
                return;
            }
            fnDisableExceptionHandlerDelegate();
        }

        /// <summary>
        /// Get Exception Handler Dll full path from registry
        /// </summary>
        /// <returns></returns>
        public static FileInfo GetExceptionHandlerDllFullPath()
        {
            FileInfo fileInfoExceptionHandler = null;
            // Registry.GetValue returns null if the key or value is missing; the default here is
            // null as well.
            object oPath = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Obrotro\\CtxExceptionHandler", "FilePath", null);
            if (null != oPath)
            {
                // A value that is not a string, such as a DWORD, is treated the same as a missing
                // one.
                string strPath = oPath as string;
                if (null != strPath)
                {
                    try
                    {
                        // FilePath is only used to find its directory. The file it names must
                        // itself exist, but the handler DLL is loaded from its sibling file.
                        FileInfo info = new FileInfo(strPath);
                        if (info.Exists)
                        {
                            // The DLL is picked by the bitness of this process, not by the
                            // bitness of the operating system.
                            fileInfoExceptionHandler = new FileInfo(Path.Combine(info.Directory.FullName, Environment.Is64BitProcess ? "CCtxExceptionHandler64.dll" : "CCtxExceptionHandler.dll"));
                            if (fileInfoExceptionHandler.Exists)
                            {
                                return fileInfoExceptionHandler;
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            return null;
        }

        private EnableExceptionHandlerDelegate fnEnableExceptionHandlerDelegate = null;
        private CreateDumpDelegate fnCreateDumpDelegate = null;
        private DisableExceptionHandlerDelegate fnDisableExceptionHandlerDelegate = null;
    }
}
