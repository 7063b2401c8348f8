/*
 * Registry view with one read-write integer Configured value for each restricted user entry.
 */
using Uni.Core.Services.Win32Registry;

namespace Ralrelia.Guest.Core.RegistryDefinitions
{
    public interface IRestrictedUserInfo
    {
        int Configured { get; set; }
    }
}
