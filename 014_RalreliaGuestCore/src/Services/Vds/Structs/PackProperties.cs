using System;
using System.Runtime.InteropServices;
using Ralrelia.Guest.Core.Services.Vds.Enums;

namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    /// <summary>
    ///  Structure for retrieving the properties of a pack.
    /// </summary>
    public struct PackProperties
    {
        /// <summary>
        /// ID of the pack.
        /// </summary>
        public Guid Id;

        /// <summary>
        /// String specifies friendly name of pack.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Name;

        /// <summary>
        /// Pack status.
        /// </summary>
        public PackStatus Status; 

        /// <summary>
        /// Flags specifying the properties of a pack.
        /// </summary>
        public PackFlags Flags;
    }
}
