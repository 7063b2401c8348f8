/*
 * Exposes runtime policy values under the "IOSettings" path as typed read-only properties, each
 * fetched by name through FindSetting from PolicySettingsBase. A shared instance is created once
 * through Initialize and published in Settings. Callers can also build their own instances bound
 * to a session id, a session key, or chosen lock and cache modes. Every public construction path
 * calls Init only after its own fields are assigned.
 */
using System;
using System.Collections.Generic;
using Obrotro.GroupPolicy;
using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.ICA
{
    public class IOSettingsAccessors : PolicySettingsBase
    {
        /// <summary>
        /// Stays null until Initialize runs and is assigned only there, so read it only after
        /// startup has called Initialize.
        /// </summary>
        public static IOSettingsAccessors Settings { get; private set; }

        public static void Initialize()
        {
            Initialize(false);
        }

        public static void Initialize(bool preload)
        {
            // A second call throws instead of replacing the shared instance, so other code holding
            // Settings keeps the same object.
            if (Settings != null)
            {
                throw new InvalidOperationException("IOSettingsAccessors.Initialize called repeatedly");
            }

            Settings = new IOSettingsAccessors();
            if (preload)
            {
                // Caching is assigned before Init() so that the chosen mode is already in place
                // when Init runs.
                Settings.Caching = CacheSetting.All;
            }
            Settings.Init();
        }

        public IOSettingsAccessors(int sessionId)
        {
            ExplicitSession = sessionId;
            Init();
        }

        public IOSettingsAccessors(Guid sessionKey)
        {
            ExplicitSessionKey = sessionKey;
            Init();
        }

        public IOSettingsAccessors(LockSetting locking, CacheSetting caching)
        {
            Locking = locking;
            Caching = caching;
            Init();
        }

        /// <summary>
        /// Does not call Init, so Initialize can adjust Caching first and then call Init itself.
        /// </summary>
        private IOSettingsAccessors()
        {
        }
        
        [PolicySetting(Phase=Phase.Runtime, Path="IOSettings", 
                       Value="CdmLockAndReadQuota", Default=0, SecureDefault=0)]
        public int CdmLockAndReadQuota
        {
            get { return FindSetting<int>("CdmLockAndReadQuota"); }
        }
        
        [PolicySetting(Phase=Phase.Runtime, Path="IOSettings", 
                       Value="CdmRequestTimeout", Default=600, SecureDefault=600)]
        public int CdmRequestTimeout
        {
            get { return FindSetting<int>("CdmRequestTimeout"); }
        }
        
        [PolicySetting(Phase=Phase.Runtime, Path="IOSettings", 
                       Value="CdmMaxNetCommands", Default=10, SecureDefault=10)]
        public int CdmMaxNetCommands
        {
            get { return FindSetting<int>("CdmMaxNetCommands"); }
        }
        
        [PolicySetting(Phase=Phase.Runtime, Path="IOSettings", 
                       Value="CdmMaxThreads", Default=20, SecureDefault=20)]
        public int CdmMaxThreads
        {
            get { return FindSetting<int>("CdmMaxThreads"); }
        }
        
        [PolicySetting(Phase=Phase.Runtime, Path="IOSettings", 
                       Value="AutoClientComPorts", Default=false, SecureDefault=false)]
        public bool AutoClientComPorts
        {
            // The value is read as an int, so any nonzero value gives true; for example, 2 yields
            // true and 0 yields false.
            get { return FindSetting<int>("AutoClientComPorts") != 0; }
        }
        
        [PolicySetting(Phase=Phase.Runtime, Path="IOSettings", 
                       Value="InitialClientDriveLetter", Default="V", SecureDefault="V")]
        public string InitialClientDriveLetter
        {
            // Falls back to "V" when no policy value is set.
            get { return FindSetting<string>("InitialClientDriveLetter"); }
        }

        [PolicySetting(Phase=Phase.Runtime, Path="IOSettings", 
                       Value="VirtualClipboardAdditionalFormats", Default=new string[] { }, SecureDefault=new string[] { })]
        public IEnumerable<string> VirtualClipboardAdditionalFormats
        {
            // Falls back to an empty sequence when no value is set.
            get { return FindSetting<IEnumerable<string>>("VirtualClipboardAdditionalFormats"); }
        }
    }
}
