using System;

namespace Obrotro.Portica.ComServer
{
    /// <summary>
    /// COM access and launch rights.
    /// </summary>
    [Flags]
    public enum ComRights
    {
        /// <summary>
        /// Bit flags, so rights combine with bitwise OR, e.g. Execute | ExecuteLocal = 3.
        /// </summary>
        Execute = 1,
        ExecuteLocal = 2,
        ExecuteRemote = 4,
        ActivateLocal = 8,
        ActivateRemote = 16
    }
}
