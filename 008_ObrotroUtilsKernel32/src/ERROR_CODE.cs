namespace Obrotro.Utils.Kernel32
{
    /// <summary>
    /// Win32 error codes, as GetLastError and the Pica stack calls return them.
    /// </summary>
    public enum ERROR_CODE : uint
    {
        SUCCESS = 0,
        INVALID_DATA = 13,
        BROKEN_PIPE = 109,
        /// <summary>
        /// ERROR_INSUFFICIENT_BUFFER: the buffer passed was too small for the data.
        /// </summary>
        BUFFER_TOO_SMALL = 122,
        PIPE_CONNECTED = 535,
        PIPE_LISTENING = 536,
        OPERATION_ABORTED = 995,
        IO_PENDING = 997
    }
}
