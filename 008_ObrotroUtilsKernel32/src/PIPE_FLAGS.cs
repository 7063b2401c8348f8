/*
 * Security quality-of-service flags that a pipe client combines with SECURITY_SQOS_PRESENT.
 */
namespace Obrotro.Utils.Kernel32
{
    public enum PIPE_FLAGS : uint
    {
        SECURITY_SQOS_PRESENT = 0x00100000,
        /// <summary>
        /// Anonymous is zero, so it is the level that remains when no other level bit is set.
        /// </summary>
        SECURITY_ANONYMOUS = 0x00000000,
        SECURITY_IDENTIFICATION = 0x00010000,
        SECURITY_IMPERSONATION = 0x00020000,
        SECURITY_DELEGATION = 0x00030000,
        SECURITY_CONTEXT_TRACKING = 0x00040000,
        SECURITY_EFFECTIVE_ONLY = 0x00080000,
    }
}
