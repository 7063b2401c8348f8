using System;
using System.Runtime.InteropServices;
using Ralrelia.Guest.Core.Services.Vds.Enums;

namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    /// <summary>
    /// Describes a file system type in a sequential Unicode layout: an inline name, flags,
    /// compression flags, maximum label length and illegal label characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FileSystemTypeProperties
    {
        public FileSystemType Type;
        /// <summary>
        /// Inline buffer of 8 characters, so at most 7 plus the terminator.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
        public string Name;

        public FileSystemFlags Flags;
        public FileSystemFlags CompressionFlags;
        public uint MaxLabelLength;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string IllegalCharacters;
    }
}
