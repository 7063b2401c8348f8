using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Microsoft.Win32;

namespace Obrotro.GroupPolicy.Accessors
{
    /// <summary>
    /// Base of the settings accessors. Each property of an accessor carries a PolicySetting
    /// attribute and reads its value with FindSetting, keyed by the property's name. The value
    /// named by the attribute's Value is looked for under HKLM, first found wins:
    /// <list type="number">
    /// <item>SOFTWARE\Obrotro\ICA\Session\&lt;session id&gt;\Path, when the accessor is bound to a
    /// session (values PolicyWriter wrote for that session);</item>
    /// <item>SOFTWARE\Obrotro\Path, the local value, unless the attribute names a BasePath or
    /// Locking is Forced;</item>
    /// <item>BasePath\Path, else SOFTWARE\Policies\Obrotro\Path, the policy;</item>
    /// </list>
    /// and the attribute's Default when none holds it. Caching decides when the registry is read.
    /// </summary>
    public abstract class PolicySettingsBase : IDisposable
    {
        internal const string PolicyRoot = @"SOFTWARE\Policies\Obrotro";
        internal const string LocalRoot = @"SOFTWARE\Obrotro";
        internal const string SessionRoot = @"SOFTWARE\Obrotro\ICA\Session";

        /// <summary>
        /// The stage of a session at which a setting takes effect; it does not change the lookup.
        /// </summary>
        public enum Phase { Core, Connect, Logon, Launch, Session, Runtime, SessionVariableReplacementReevaluated }

        /// <summary>
        /// Where a property's value is stored and what it is when the registry holds none.
        /// </summary>
        [AttributeUsage(AttributeTargets.Property)]
        public sealed class PolicySettingAttribute : Attribute
        {
            public Phase Phase { get; set; }
            public string Path { get; set; }
            public string Value { get; set; }
            public string BasePath { get; set; }
            public object Default { get; set; }
            public object SecureDefault { get; set; }
        }

        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private Guid? _sessionKey;

        protected PolicySettingsBase() { }

        /// <summary>The session whose written values are read; set before Init.</summary>
        protected int ExplicitSession { set { SessionId = value; } }

        /// <summary>A session key mapped by PolicyWriter.WriteSessionKey; set before Init.</summary>
        protected Guid ExplicitSessionKey { set { _sessionKey = value; } }

        protected LockSetting Locking { get; set; }

        protected CacheSetting Caching { get; set; }

        internal int? SessionId { get; private set; }

        /// <summary>
        /// Resolves the session key to its session and, with CacheSetting.Preload, reads every
        /// setting now. Values cached before are dropped.
        /// </summary>
        protected void Init()
        {
            lock (_values)
            {
                _values.Clear();
                if (_sessionKey.HasValue) SessionId = PolicyWriter.FindSession(_sessionKey.Value);
                if (Caching != CacheSetting.Preload) return;
                foreach (KeyValuePair<string, PolicySettingAttribute> setting in SettingsOf(GetType()))
                    _values[setting.Key] = Read(setting.Value);
            }
        }

        /// <summary>
        /// The value of the named property's setting, converted to T: a number or bool (a DWORD
        /// or a Default) becomes an int (unchecked, so 0xFFFFFFFF is -1), a bool (nonzero) or an
        /// enum; a REG_SZ a string; a REG_MULTI_SZ a string sequence.
        /// </summary>
        protected T FindSetting<T>(string propertyName)
        {
            object value;
            lock (_values)
            {
                if (!_values.TryGetValue(propertyName, out value))
                {
                    value = Read(Setting(GetType(), propertyName));
                    if (Caching != CacheSetting.Bypass) _values[propertyName] = value;
                }
            }
            return Convert<T>(value);
        }

        /// <summary>Drops the cached values.</summary>
        public void Dispose()
        {
            lock (_values) _values.Clear();
        }

        private object Read(PolicySettingAttribute setting)
        {
            var keys = new List<string>();
            if (SessionId.HasValue) keys.Add(SessionPath(SessionId.Value, setting));
            if (setting.BasePath == null && Locking != LockSetting.Forced) keys.Add(Combine(LocalRoot, setting.Path));
            keys.Add(PolicyPath(setting));
            foreach (string key in keys)
            {
                using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(key))
                {
                    object value = registryKey?.GetValue(setting.Value);
                    if (value != null) return value;
                }
            }
            return setting.Default;
        }

        private static T Convert<T>(object value)
        {
            Type type = typeof(T);
            if (value == null) return default(T);
            if (type.IsInstanceOfType(value)) return (T)value;
            if (type == typeof(string)) return (T)(object)System.Convert.ToString(value, CultureInfo.InvariantCulture);
            long number = System.Convert.ToInt64(value, CultureInfo.InvariantCulture);
            if (type == typeof(int)) return (T)(object)unchecked((int)number);
            if (type == typeof(bool)) return (T)(object)(number != 0);
            if (type.IsEnum) return (T)Enum.ToObject(type, number);
            return (T)System.Convert.ChangeType(number, type, CultureInfo.InvariantCulture);
        }

        private static PolicySettingAttribute SettingOf(PropertyInfo property)
        {
            return (PolicySettingAttribute)Attribute.GetCustomAttribute(property, typeof(PolicySettingAttribute));
        }

        /// <summary>The setting of the accessor type's named property; ArgumentException if none.</summary>
        internal static PolicySettingAttribute Setting(Type accessors, string propertyName)
        {
            PropertyInfo property = accessors.GetProperty(propertyName);
            PolicySettingAttribute setting = property == null ? null : SettingOf(property);
            if (setting == null)
                throw new ArgumentException(accessors.Name + " has no policy setting " + propertyName, nameof(propertyName));
            return setting;
        }

        /// <summary>The accessor type's settings, by property name.</summary>
        internal static IEnumerable<KeyValuePair<string, PolicySettingAttribute>> SettingsOf(Type accessors)
        {
            foreach (PropertyInfo property in accessors.GetProperties())
            {
                PolicySettingAttribute setting = SettingOf(property);
                if (setting != null) yield return new KeyValuePair<string, PolicySettingAttribute>(property.Name, setting);
            }
        }

        internal static string SessionPath(int sessionId, PolicySettingAttribute setting)
        {
            return Combine(SessionRoot + "\\" + sessionId.ToString(CultureInfo.InvariantCulture), setting.Path);
        }

        internal static string PolicyPath(PolicySettingAttribute setting)
        {
            return Combine(setting.BasePath ?? PolicyRoot, setting.Path);
        }

        private static string Combine(string root, string path)
        {
            return string.IsNullOrEmpty(path) ? root : root + "\\" + path;
        }
    }
}
