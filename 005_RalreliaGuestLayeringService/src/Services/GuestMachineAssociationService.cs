using System.Collections.Generic;
using System.Linq;
using Ralrelia.Guest.Core.Services.Interfaces;
using Ralrelia.Guest.LayeringService.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services
{
    /// <summary>
    /// Matches a machine name against the name wildcards of MachineAssociations.json.
    /// </summary>
    public class GuestMachineAssociationService : IGuestMachineAssociationService
    {
        private readonly IDataSource<IEnumerable<AdHocMachineSid>> _associations;

        public GuestMachineAssociationService(IDataSource<IEnumerable<AdHocMachineSid>> associations)
        {
            _associations = associations;
        }

        public IEnumerable<string> GetMatchingSidsFor(string machineName)
        {
            return _associations.GetData().Where(a => a.IsMatch(machineName)).Select(a => a.Sid).ToList();
        }
    }
}
