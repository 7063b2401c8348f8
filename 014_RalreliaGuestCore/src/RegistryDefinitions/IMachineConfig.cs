/*
 * Typed registry view holding one read-write integer State value.
 */
using Uni.Core.Services.Win32Registry;

namespace Ralrelia.Guest.Core.RegistryDefinitions
{
    public interface IMachineConfig
    {
        int State { get; set; }
    }
}
