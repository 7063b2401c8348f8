/*
 * Describes one user's entry as a volatile registry key whose LayerId is stored as a 64-bit QWORD
 * value.
 */
using Microsoft.Win32;
using Uni.Core.Services.Win32Registry;

namespace Ralrelia.Guest.Core.Services
{
    [RegistryKey(Options = RegistryOptions.Volatile)]
    public interface IUserInfo
    {
        [RegistryValue(RegistryValueKind.QWord)]
        long LayerId { get; set; }
    }
}
