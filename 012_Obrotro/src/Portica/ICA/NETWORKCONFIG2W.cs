using System.Runtime.InteropServices;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// Network record (SD_NETWORK) of the ICA_STACK_QUERY_STATE reply: the transport in use and
    /// which of CGP, HTML5, SSL, a proxy and rendezvous carry the connection. The in-use flags are
    /// non-zero when set.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct NETWORKCONFIG2W
    {
        public uint Transport;
        public CGPCONFIG CgpConfig;
        public HTML5CONFIG Html5Config;
        public SSLCONFIG SslConfig;
        public PROXYCONFIG ProxyConfig;
        public RDVZCONFIG RdvzConfig;

        [StructLayout(LayoutKind.Sequential)]
        public struct CGPCONFIG
        {
            public uint bCgpInUse;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct HTML5CONFIG
        {
            public uint bHtml5InUse;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SSLCONFIG
        {
            public uint bSslInUse;
        }

        /// <summary>
        /// Protocol is the IP protocol number through the proxy (6 for TCP).
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PROXYCONFIG
        {
            public RDVZPROXYTYPE ProxyType;
            public uint Protocol;
        }

        /// <summary>
        /// Version is 0 when the connection did not come through rendezvous.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RDVZCONFIG
        {
            public uint Version;
        }
    }
}
