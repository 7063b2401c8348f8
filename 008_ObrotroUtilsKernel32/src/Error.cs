using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Obrotro.Utils.Kernel32
{
    /// <summary>
    /// A Win32 error code and its system message, taken from the thread's last error or given.
    /// </summary>
    public class Error
    {
        public const ERROR_CODE IO_PENDING = ERROR_CODE.IO_PENDING;

        private ERROR_CODE _code;

        public Error(uint code)
        {
            _code = (ERROR_CODE)code;
        }

        /// <summary>
        /// The last error of the calling thread, as set by the latest P/Invoke call.
        /// </summary>
        public static Error Last
        {
            get { return new Error((uint)Marshal.GetLastWin32Error()); }
        }

        public ERROR_CODE Code { get { return _code; } }

        public string Text { get { return new Win32Exception((int)_code).Message; } }

        /// <summary>
        /// Reloads the code from the thread's last error.
        /// </summary>
        public void Reset()
        {
            _code = (ERROR_CODE)Marshal.GetLastWin32Error();
        }

        public void Reset(uint code)
        {
            _code = (ERROR_CODE)code;
        }
    }
}
