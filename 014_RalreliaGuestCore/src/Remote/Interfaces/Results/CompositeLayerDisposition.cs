/*
 * Flag values are powers of two, so results combine: Composited plus RebootNeeded gives 17.
 */
using System;

namespace Ralrelia.Guest.Core.Remote.Interfaces.Results
{
    [Flags]
    public enum CompositeLayerDisposition
    {
        None               = 0,
        Composited         = 1,
        ThisRequest        = 2,
        RequestedVersion   = 4,
        ShellRestartNeeded = 8,
        RebootNeeded       = 16
    }
}
