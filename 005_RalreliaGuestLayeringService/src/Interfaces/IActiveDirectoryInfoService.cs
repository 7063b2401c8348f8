using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// The machine's groups, refreshed from Active Directory.
    /// </summary>
    public interface IActiveDirectoryInfoService
    {
        IEnumerable<string> MachineGroupSidList { get; }

        void StartAdMachineGroupPolling();

        Task StopAdMachineGroupPolling();
    }
}
