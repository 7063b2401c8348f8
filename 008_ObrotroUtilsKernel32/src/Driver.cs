using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Utils.Kernel32
{
    /// <summary>
    /// A device such as \\.\PicaMouseFilter, opened with Open, sent control codes with
    /// DeviceIoControl, and closed with Close or on dispose.
    /// </summary>
    public class Driver : SafeDispose
    {
        private readonly string _name;
        private readonly string _devicePath;
        private IntPtr _handle = IntPtr.Zero;

        [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
        private static extern bool NativeDeviceIoControl(IntPtr hDevice, uint dwIoControlCode, IntPtr lpInBuffer, uint nInBufferSize, IntPtr lpOutBuffer, uint nOutBufferSize, ref uint lpBytesReturned, IntPtr lpOverlapped);

        public Driver(string name, string devicePath)
        {
            _name = name;
            _devicePath = devicePath;
        }

        public string Name { get { return _name; } }

        /// <summary>
        /// Opens the device for reading and writing. Returns true if it is open.
        /// </summary>
        public bool Open()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.TRACE, "Driver:{0} Device:{1}", _name, _devicePath);

            if (_handle == IntPtr.Zero)
            {
                IntPtr handle = Kernel32.CreateFile(_devicePath, FILE_ACCESS.GENERIC_READ | FILE_ACCESS.GENERIC_WRITE, SHARE_MODE.READ | SHARE_MODE.WRITE,
                    IntPtr.Zero, CREATE_MODE.OPEN_EXISTING, FILE_FLAGS.NONE, IntPtr.Zero);
                if (handle == IntPtr.Zero || handle == new IntPtr(-1))
                {
                    Error err = Error.Last;
                    trace.Log(FunctionTraceLevel.ERROR, "Driver:{0} Error:{1} {2}", _name, err.Code, err.Text);
                }
                else
                {
                    _handle = handle;
                }
            }

            trace.Exit();
            return _handle != IntPtr.Zero;
        }

        public void Close()
        {
            if (_handle != IntPtr.Zero)
            {
                Kernel32.CloseHandle(_handle);
                _handle = IntPtr.Zero;
            }
        }

        public bool DeviceIoControl(uint code, IntPtr inBuffer, uint inBufferSize, IntPtr outBuffer, uint outBufferSize, ref uint bytesReturned, IntPtr overlapped)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.TRACE);

            bool bRet = NativeDeviceIoControl(_handle, code, inBuffer, inBufferSize, outBuffer, outBufferSize, ref bytesReturned, overlapped);
            if (!bRet)
            {
                Error err = Error.Last;
                trace.Log(FunctionTraceLevel.ERROR, "Driver:{0} Code:{1:X} Error:{2} {3}", _name, code, err.Code, err.Text);
            }

            trace.Exit("Return:{0}", bRet);
            return bRet;
        }

        protected override void SafeDisposeObj(bool disposing)
        {
            Close();
        }
    }
}
