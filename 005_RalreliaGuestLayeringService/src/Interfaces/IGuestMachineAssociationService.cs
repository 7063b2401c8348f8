using System.Collections.Generic;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// The SIDs that the machine associations give a machine by its name.
    /// </summary>
    public interface IGuestMachineAssociationService
    {
        IEnumerable<string> GetMatchingSidsFor(string machineName);
    }
}
