/*
 * Describes the bind and unbind requests sent to a driver and the control interface that sends
 * them. Both structs are laid out in declaration order for native marshaling, so fields must not
 * be reordered, added or retyped unless the native layout changes too.
 */
using System;
using System.Runtime.InteropServices;
using Obrotro.Diagnostics;
using Obrotro.Portica.Configuration;
using Obrotro.Portica.ICA;

namespace Obrotro.Portica
{
    /// <summary>
    /// Bind request information for the CDM driver
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct IOCTL_CDM_BIND_INFO
    {
        public uint Status;
        public uint FaultParameter;
        public uint LogonId;
        /// <summary>
        /// Declared 64 bits wide whatever the process bitness.
        /// </summary>
        public ulong IcaDeviceHandle;
        public uint Version;
        public uint QualityOfService;
        public uint CacheSize;
        public uint CacheAlwaysWT;
        public uint UserPolicy_Driver;
        public uint TransportNameLength;
        /// <summary>
        /// Marshals as an inline buffer of 32 UTF-16 characters including the terminator, so a
        /// longer name is cut to 31 characters. TransportNameLength is set separately and is not
        /// derived from this string.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string TransportName;
    }

    /// <summary>
    /// Unbind request information for the CDM driver
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct IOCTL_CDM_UNBIND_INFO
    {
        public uint Status;
        public uint FaultParameter;
        public uint LogonId;
        public ulong IcaDeviceHandle;
        public uint ForceLevel;
        public uint TransportNameLength;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string TransportName;
    }

    /// <summary>
    /// Virtual Channel Control interface to bind and unbind the CDM with microagent
    /// </summary>
    interface IVirtualChannelControl
    {
        bool Start();
        bool Stop();
        /// <summary>
        /// Bind and Unbind take the struct by ref, so an implementation can write Status and
        /// FaultParameter back into the caller's copy.
        /// </summary>
        bool Bind(ref IOCTL_CDM_BIND_INFO bindInfo);
        bool Unbind(ref IOCTL_CDM_UNBIND_INFO unbindInfo);
        bool SetConfiguration();
        bool NotifySuspended(uint SessionId);
        bool NotifyResumed(uint SessionId);
    }
}
