using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// Socket address of the client data, laid out as a Winsock SOCKADDR_INET: the family, then
    /// for IPv4 the port and 4 address bytes, for IPv6 the port, the flow info and 16 address
    /// bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CTX_SOCKADDR
    {
        private const int IPv4Offset = 2;
        private const int IPv6Offset = 6;

        private ushort _family;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 26)]
        private byte[] _data;

        public AddressFamily AddressFamily
        {
            get { return (AddressFamily)_family; }
        }

        /// <summary>
        /// 0.0.0.0 when the family is neither IPv4 nor IPv6.
        /// </summary>
        public IPAddress IPAddress
        {
            get
            {
                byte[] ip;
                if (_data != null && AddressFamily == AddressFamily.InterNetwork)
                {
                    ip = new byte[4];
                    Array.Copy(_data, IPv4Offset, ip, 0, ip.Length);
                }
                else if (_data != null && AddressFamily == AddressFamily.InterNetworkV6)
                {
                    ip = new byte[16];
                    Array.Copy(_data, IPv6Offset, ip, 0, ip.Length);
                }
                else
                {
                    return IPAddress.Any;
                }
                return new IPAddress(ip);
            }
        }
    }
}
