using Microsoft.Win32;

namespace Ralrelia.Guest.LayeringService.RegistryServices
{
    /// <summary>
    /// Loads a hive file as a key under a root of the registry, and unloads it.
    /// </summary>
    public interface IHiveConnector
    {
        void LoadHive(string hiveFile, string keyName, RegistryHive hive);

        void UnloadHive(string keyName, RegistryHive hive);
    }
}
