/*
 * Holds registry subkey paths as compile-time constants with no hive prefix, so callers must open
 * them under a root key of their own. Being const, they can also appear in attribute arguments and
 * switch cases.
 */
using Microsoft.Win32;

namespace Ralrelia.Guest.Core.RegistryDefinitions
{
    public static class RegistryConstants
    {
        public const string UnifltrPath = @"SYSTEM\CurrentControlSet\services\unifltr";
        public const string UniservicePath = @"SYSTEM\CurrentControlSet\services\UniService";
        public const string UnikcPath = @"SYSTEM\CurrentControlSet\services\unikcdrv";
        public const string RestrictedUserKeyName = "RestrictedUserList";
        public const string UnikcRestrictedUserPath = UnikcPath + "\\" + RestrictedUserKeyName;
        public const string CurrentVersionPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        public const string SessionManagerPath = @"System\CurrentControlSet\Control\Session Manager";
        public const string PortIcaPath = @"Software\Obrotro\PortICA";
    }
}
