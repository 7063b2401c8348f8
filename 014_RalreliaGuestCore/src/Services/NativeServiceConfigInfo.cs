using System.Runtime.InteropServices;

namespace Ralrelia.Guest.Core.Services
{
    /// <summary>
    /// QUERY_SERVICE_CONFIG, read from the buffer QueryServiceConfig fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct NativeServiceConfigInfo
    {
        /// <summary>
        /// Fields must stay in the native order, because the buffer is read through a sequential
        /// layout. The strings are Unicode pointers into that buffer.
        /// </summary>
        public uint ServiceType;
        public uint StartType;
        public uint ErrorControl;
        public string BinaryPathName;
        public string LoadOrderGroup;
        public uint TagId;
        public string Dependencies;
        public string ServiceStartName;
        public string DisplayName;
    }
}
