using System;
using System.Net;
using System.Runtime.InteropServices;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// Endpoint of an incoming connection, filled by the connection waits and handed back on
    /// accept. The native block is ICA_ENDPOINT_LENGTH bytes, the length the listeners pass.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Size = ICA_CONST.ICA_ENDPOINT_LENGTH)]
    internal struct ICA_ENDPOINT
    {
        public uint Index;
        public ICA_STACK_ADDRESS RemoteAddress;
        [MarshalAs(UnmanagedType.Bool)]
        public bool isStunEndpoint;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.MAX_GUID_LENGTH)]
        public string TransactionId;

        /// <summary>
        /// Reads the client's address out of RemoteAddress. False, with a null address, when the
        /// family is neither IPv4 nor IPv6 or no address was filled in.
        /// </summary>
        public bool ToIPAddress(out IPAddress address)
        {
            address = null;
            byte[] remote = RemoteAddress.Address;
            if (remote == null)
            {
                return false;
            }

            int length = 0;
            if (remote[0] == NativeMethods.AF_INET)
            {
                length = 4;
            }
            else if (remote[0] == NativeMethods.AF_INET6)
            {
                length = 16;
            }
            else
            {
                return false;
            }

            byte[] ip = new byte[length];
            Array.Copy(remote, 4, ip, 0, length);
            address = new IPAddress(ip);
            return true;
        }
    }
}
