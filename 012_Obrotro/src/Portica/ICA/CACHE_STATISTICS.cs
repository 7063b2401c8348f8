using System.Runtime.InteropServices;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// Cache part of PROTOCOLSTATUS. The protocol specific block is a fixed 80-byte union, as the
    /// counters' block is in PROTOCOLCOUNTERS.
    /// </summary>
    internal struct CACHE_STATISTICS
    {
        public ushort ProtocolType;
        public ushort Length;
        public SPECIFIC Specific;

        [StructLayout(LayoutKind.Explicit, Size = 80)]
        public struct SPECIFIC
        {
            [FieldOffset(0)]
            public ICA_CACHE IcaCacheStats;
            [FieldOffset(0)]
            public TSHARE_CACHE TShareCacheStats;
        }
    }
}
