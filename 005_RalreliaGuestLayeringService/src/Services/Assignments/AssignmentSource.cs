using System;

namespace Ralrelia.Guest.LayeringService.Services.Assignments
{
    /// <summary>
    /// How an item came to be assigned; an item reached in several ways carries every flag.
    /// </summary>
    [Flags]
    public enum AssignmentSource
    {
        None = 0,
        UserDirect = 1,
        UserInherited = 2,
        MachineInherited = 4,
        ObrotroPolicy = 8
    }
}
