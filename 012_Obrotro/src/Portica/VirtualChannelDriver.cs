/*
 * Base class for the redirection drivers, turning lifecycle calls into CDM device ioctls sent
 * through the Driver base. Start and Stop send empty buffers, while Bind and Unbind marshal their
 * struct into an unmanaged buffer. SetConfiguration and the suspend and resume notices do nothing
 * and return true unless a subclass overrides them. Every ioctl goes through SendIoctl, which
 * opens the device, sends the code and closes the device again.
 */
using System;
using System.Reflection;
using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;

namespace Obrotro.Portica
{
    // This class implements a virtual channel driver
    class VirtualChannelDriver : Driver, IVirtualChannelControl
    {
        #region Constants
        /// <summary>
        /// Device type placed in the top 16 bits of each ioctl code.
        /// </summary>
        const uint FILE_DEVICE_CDM = 0x00008000;
        #endregion

        #region Ioctl Definition
        enum FUNCTION : uint
        {
            BIND = 0x800,		// cdmioctl.h
            UNBIND = 0x801,
            START = 0x816,
            STOP = 0x817,
            GETCONFIG = 0x818,
            SETCONFIG = 0x819,
        }

        public enum IOCTL : uint
        {
          /// <summary>
          /// The codes follow the Windows CTL_CODE layout: device type &lt;&lt; 16, access &lt;&lt;
          /// 14, function &lt;&lt; 2, method 0 (buffered). Access 3 is read plus write. Example:
          /// CDM_BIND = 0x80000000 | 0xC000 | 0x2000 = 0x8000E000.
          /// </summary>
          CDM_BIND      = (FILE_DEVICE_CDM << 16) | (0x3u << 14) | ((uint)FUNCTION.BIND      << 2),
          CDM_UNBIND    = (FILE_DEVICE_CDM << 16) | (0x3u << 14) | ((uint)FUNCTION.UNBIND    << 2),
          CDM_START     = (FILE_DEVICE_CDM << 16) | (0x3u << 14) | ((uint)FUNCTION.START     << 2),
          CDM_STOP      = (FILE_DEVICE_CDM << 16) | (0x3u << 14) | ((uint)FUNCTION.STOP      << 2),
          /// <summary>
          /// GETCONFIG uses access 1 (read only) instead of 3: 0x80000000 | 0x4000 | 0x2060 =
          /// 0x80006060.
          /// </summary>
          CDM_GETCONFIG = (FILE_DEVICE_CDM << 16) | (0x1u << 14) | ((uint)FUNCTION.GETCONFIG << 2),
          CDM_SETCONFIG = (FILE_DEVICE_CDM << 16) | (0x3u << 14) | ((uint)FUNCTION.SETCONFIG << 2),
        }
        #endregion

        #region Initialization
        public VirtualChannelDriver(string name, string device)
            : base(name, device)
        { }
        #endregion

        #region IVirtualChannelControl interface
        public virtual bool Start()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Zero-size buffer, because the start request carries no input.
            UnmanagedBuffer buffer = new UnmanagedBuffer(0, MethodBase.GetCurrentMethod());

            bool ret = SendIoctl(IOCTL.CDM_START, buffer);
            trace.Exit("Result:{0}", ret);

            return ret;
        }

        public virtual bool Stop()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            UnmanagedBuffer buffer = new UnmanagedBuffer(0, MethodBase.GetCurrentMethod());
            bool ret = SendIoctl(IOCTL.CDM_STOP, buffer);
            trace.Exit("Result:{0}", ret);

            return ret;
        }

        public virtual bool Bind(ref IOCTL_CDM_BIND_INFO bindInfo)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // fill in bind info
            using (UnmanagedBuffer buffer = UnmanagedBuffer.AllocCopy(bindInfo, MethodBase.GetCurrentMethod()))
            {
                // call base bind
                bool ret = SendIoctl(IOCTL.CDM_BIND, buffer);
                trace.Exit("Result:{0}", ret);

                return ret;
            }
        }

        public virtual bool Unbind(ref IOCTL_CDM_UNBIND_INFO unbindInfo)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // fill in unbind info
            using (UnmanagedBuffer buffer = UnmanagedBuffer.AllocCopy(unbindInfo, MethodBase.GetCurrentMethod()))
            {
                bool ret = SendIoctl(IOCTL.CDM_UNBIND, buffer);
                trace.Exit("Result:{0}", ret);

                return ret;
            }
        }

        public virtual bool SetConfiguration()
        {
            return true;
        }

        public virtual bool NotifySuspended(uint SessionId)
        {
            return true;
        }

        public virtual bool NotifyResumed(uint SessionId)
        {
            return true;
        }
        #endregion

        #region Send Ioctl to driver
        protected bool SendIoctl(IOCTL Code, UnmanagedBuffer buffer)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool status = false;
            // The device is opened for this one ioctl and closed right after. If Open returns
            // false, no ioctl is sent and false is returned.
            if (Open())
            {
                uint bytesReturned = 0;

                // No output buffer is supplied, so bytesReturned is not read afterwards. The
                // result is DeviceIoControl's success flag.
                status = DeviceIoControl((uint)Code, buffer.Address, buffer.Size, IntPtr.Zero, 0, ref bytesReturned, IntPtr.Zero);

                Close();
            }

            trace.Exit();

            return status;
        }
        #endregion
    }
}
