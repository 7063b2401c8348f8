using System;
using System.Runtime.InteropServices;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// Header of the ICA_STACK_AAD_SSON_INFO ioctl input; NonceSize bytes of nonce follow it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ICA_AAD_SSON_INFO
    {
        public AADSSONINFOTYPE Type;
        public uint Result;
        public Guid CorrelationId;
        public uint NonceSize;
    }
}
