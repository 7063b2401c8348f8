namespace Ralrelia.Guest.Core.Services.Nt.Internal
{
    using System;

    /// <summary>
    /// These enumeration values map to the definitions in the ntdef.h file.
    /// </summary>
    [Flags]
    internal enum ObjectAttributeOptions : uint
    {
        /// <summary>
        /// Inherit handle.
        /// </summary>
        Inherit = 0b00000000_00000000_00000000_00000010,

        /// <summary>
        /// Permanent object.
        /// </summary>
        Permanent = 0b00000000_00000000_00000000_00010000,

        /// <summary>
        /// Exclusive.
        /// </summary>
        Exclusive = 0b00000000_00000000_00000000_00100000,

        /// <summary>
        /// Case insensitive.
        /// </summary>
        CaseInsensitive = 0b00000000_00000000_00000000_01000000,

        /// <summary>
        /// Open if already exists.
        /// </summary>
        OpenIf = 0b00000000_00000000_00000000_10000000,

        /// <summary>
        /// Open link.
        /// </summary>
        OpenLink = 0b00000000_00000000_00000001_00000000,

        /// <summary>
        /// Kernel handle.
        /// </summary>
        KernelHandle = 0b00000000_00000000_00000010_00000000,

        /// <summary>
        /// Force access check.
        /// </summary>
        ForceAccessCheck = 0b00000000_00000000_00000100_00000000,

        /// <summary>
        /// Ignore impersonated device map.
        /// </summary>
        IgnoreImpersonatedDeviceMap = 0b00000000_00000000_00001000_00000000,

        /// <summary>
        /// Do not reparse.
        /// </summary>
        DoNotReparse = 0b00000000_00000000_00010000_00000000
    }
}
