using System;

namespace Ralrelia.Guest.Core.Services.VirtualDisks
{
    /// <summary>
    /// Flags enum with no flag bits; only None exists.
    /// </summary>
    [Flags]
    // ReSharper disable once InconsistentNaming
    public enum VirtualDiskDetachOptions
    {
        /// <summary>
        /// No flags.
        /// </summary>
        None
    }
}
