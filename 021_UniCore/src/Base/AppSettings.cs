using System;
using System.ComponentModel;
using System.Configuration;

namespace Uni.Core.Base
{
    /// <summary>
    /// Typed reads of the application configuration's appSettings.
    /// </summary>
    public static class AppSettings
    {
        /// <summary>
        /// The default is used only when the key is absent. An empty value is still converted.
        /// </summary>
        public static T GetSetting<T>(string key, T defaultValue)
        {
            var value = ConfigurationManager.AppSettings[key];
            if (value == null)
            {
                return defaultValue;
            }
            return (T)GetValue(typeof(T), value);
        }

        internal static object GetValue(Type type, string value)
        {
            // The invariant culture makes "1.5" read the same under any locale. Text the converter
            // can't read throws.
            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(value);
        }
    }
}
