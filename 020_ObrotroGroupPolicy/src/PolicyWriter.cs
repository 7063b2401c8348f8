using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;

namespace Obrotro.GroupPolicy.Accessors
{
    /// <summary>
    /// Writes settings where the accessors read them (PolicySettingsBase): for a session under
    /// HKLM\SOFTWARE\Obrotro\ICA\Session\&lt;session id&gt;, else at the policy. A setting is named
    /// by the accessor's property; a string is stored as REG_SZ, a string sequence as REG_MULTI_SZ,
    /// anything else (int, bool, enum) as a DWORD, and null removes the value.
    /// </summary>
    public static class PolicyWriter
    {
        /// <summary>Session keys map to session ids in this key, beside CtxConnections.</summary>
        private const string SessionKeys = PolicySettingsBase.SessionRoot + @"\CtxSessionKeys";

        public static void SetSetting(Type accessors, int sessionId, string name, object value)
        {
            PolicySettingsBase.PolicySettingAttribute setting = PolicySettingsBase.Setting(accessors, name);
            Write(PolicySettingsBase.SessionPath(sessionId, setting), setting.Value, value);
        }

        /// <summary>Writes for the accessor's session, or at the policy when it has none.</summary>
        public static void SetSetting(PolicySettingsBase accessors, string name, object value)
        {
            PolicySettingsBase.PolicySettingAttribute setting = PolicySettingsBase.Setting(accessors.GetType(), name);
            int? sessionId = accessors.SessionId;
            Write(sessionId.HasValue ? PolicySettingsBase.SessionPath(sessionId.Value, setting) : PolicySettingsBase.PolicyPath(setting),
                setting.Value, value);
        }

        /// <summary>
        /// Removes the values of the accessor type's settings written for the session, and each
        /// key that this leaves empty.
        /// </summary>
        public static void CleanRegistry(Type accessors, int sessionId)
        {
            foreach (KeyValuePair<string, PolicySettingsBase.PolicySettingAttribute> setting in PolicySettingsBase.SettingsOf(accessors))
            {
                string path = PolicySettingsBase.SessionPath(sessionId, setting.Value);
                bool empty;
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path, true))
                {
                    if (key == null) continue;
                    key.DeleteValue(setting.Value.Value, false);
                    empty = key.ValueCount == 0 && key.SubKeyCount == 0;
                }
                if (empty && !string.IsNullOrEmpty(setting.Value.Path)) Registry.LocalMachine.DeleteSubKey(path, false);
            }
        }

        /// <summary>Lets accessors made with this session key read the session's values.</summary>
        public static void WriteSessionKey(Guid sessionKey, int sessionId)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SessionKeys))
                key.SetValue(sessionKey.ToString(), sessionId, RegistryValueKind.DWord);
        }

        public static void DeleteSessionKey(Guid sessionKey)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SessionKeys, true))
                key?.DeleteValue(sessionKey.ToString(), false);
        }

        /// <summary>The session a key was written for, or null.</summary>
        internal static int? FindSession(Guid sessionKey)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SessionKeys))
                return key?.GetValue(sessionKey.ToString()) as int?;
        }

        private static void Write(string path, string name, object value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path))
            {
                if (value == null) key.DeleteValue(name, false);
                else if (value is string text) key.SetValue(name, text, RegistryValueKind.String);
                else if (value is IEnumerable<string> texts) key.SetValue(name, texts.ToArray(), RegistryValueKind.MultiString);
                else key.SetValue(name, unchecked((int)Convert.ToInt64(value, CultureInfo.InvariantCulture)), RegistryValueKind.DWord);
            }
        }
    }
}
