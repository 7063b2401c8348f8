using System;

namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Shutdown reason codes (SHTDN_REASON_*) passed to InitiateSystemShutdownEx.
    /// </summary>
    [Flags]
    public enum ShutdownReasonFlags : uint
    {
        SHTDN_REASON_MINOR_NONE = 0x000000FF,
        SHTDN_REASON_FLAG_PLANNED = 0x80000000
    }
}
