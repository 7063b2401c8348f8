using Uni.Core.Contract.GuestServices;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// The repair configuration files of the user layers.
    /// </summary>
    public interface IUserLayerRepairConfigFileService
    {
        /// <summary>
        /// Null when the file is missing.
        /// </summary>
        UserLayerRepairLayerRevisions ReadRepairConfigFile(string repairConfigFile);

        void RemoveRepairConfigFile(string repairConfigFile);
    }
}
