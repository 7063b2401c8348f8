using System.Runtime.InteropServices;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// Header of one record in the ICA_STACK_QUERY_STATE reply: the class of the stack driver the
    /// record belongs to and the number of data bytes that follow the header.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ICA_STACK_STATE_HEADER
    {
        public SDCLASS SdClass;
        public uint DataLength;
    }
}
