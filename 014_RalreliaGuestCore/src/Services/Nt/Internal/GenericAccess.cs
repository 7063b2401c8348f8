namespace Ralrelia.Guest.Core.Services.Nt.Internal
{
    using System;

    /// <summary>
    /// These generic access enumeration values map to the corresponding definitions in the Winnt.h file.
    /// </summary>
    [Flags]
    internal enum GenericAccess
    {
        /// <summary>
        /// Generic read access.
        /// </summary>
        Read = unchecked((int)0x80000000),

        /// <summary>
        /// Generic write access.
        /// </summary>
        Write = unchecked((int)0x40000000),

        /// <summary>
        /// Generic execute access.
        /// </summary>
        Execute = unchecked((int)0x20000000),

        /// <summary>
        /// Generic all access.
        /// </summary>
        All = unchecked((int)0x10000000),
    }
}
