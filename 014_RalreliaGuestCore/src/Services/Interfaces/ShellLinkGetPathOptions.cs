/*
 * Options for reading a shortcut's path; each value is a distinct bit, so they combine with |.
 */
using System;

namespace Ralrelia.Guest.Core.Services.Interfaces
{
    [Flags]
    public enum ShellLinkGetPathOptions
    {
        None = 0,
        ShortPath = 0x0001,
        UncPriority = 0x0002,
        RawPath = 0x0004,
        RelativePriority = 0x0008
    }
}
