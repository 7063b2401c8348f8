/*
 * Exposes a fixed group of audio policy values, each read under the "LegacyAudioSettings" path, as
 * typed read-only properties built on PolicySettingsBase. A process-wide instance is created once
 * through Initialize and published in Settings. The public constructors instead build separate
 * instances tied to a session id, a session key or chosen locking and caching options. Every
 * creation path ends by calling Init after its options are assigned. Each property getter passes
 * its own name to FindSetting, and the boolean ones turn the integer result into true when it is
 * nonzero.
 */
namespace Obrotro.ICA
{
    using Obrotro.GroupPolicy.Accessors;
    using System;

    public class LegacyAudioSettingsAccessors : PolicySettingsBase
    {
        /// <summary>
        /// Stays null until Initialize runs. The setter is private, so only Initialize assigns it,
        /// and nothing here clears it.
        /// </summary>
        public static LegacyAudioSettingsAccessors Settings { get; private set; }

        /// <summary>
        /// Call to initialize the Accessors
        /// </summary>
        public static void Initialize()
        {
            // Creates the shared instance without preloading, leaving Caching at whatever the base
            // class sets.
            Initialize(false);
        }

        /// <summary>
        /// Call to initialize the Accessors
        /// </summary>
        /// <param name="preload">[in,opt] Pre load the accessors after creation</param>
        public static void Initialize(bool preload)
        {
            // A second call throws instead of replacing the instance, so code already holding
            // Settings keeps the same object.
            if (Settings != null)
            {
                throw new InvalidOperationException("LegacyAudioSettingsAccessors.Initialize called repeatedly");
            }

            // Settings is assigned before Init runs. If Init throws, the field is already
            // non-null, so any later Initialize call fails the check above instead of retrying.
            Settings = new LegacyAudioSettingsAccessors();
            if (preload)
            {
                // Set before Init is called so the preload choice is in place when Init runs. With
                // preload false, Caching is left untouched.
                Settings.Caching = CacheSetting.LoadAllSettingsWhenCreated;
            }

            Settings.Init();
        }

        /// <summary>
        /// Constructor with explicit session
        /// </summary>
        public LegacyAudioSettingsAccessors(int sessionId)
        {
            // The session id is assigned first so that Init runs with it already set.
            this.ExplicitSession = sessionId;
            this.Init();
        }

        /// <summary>
        /// Constructor with explicit session key
        /// </summary>
        public LegacyAudioSettingsAccessors(Guid sessionKey)
        {
            // As with the session id constructor, the key is set first and Init follows.
            this.ExplicitSessionKey = sessionKey;
            this.Init();
        }

        /// <summary>
        /// Constructor with explicit Locking/Caching options
        /// </summary>
        public LegacyAudioSettingsAccessors(LockSetting locking, CacheSetting caching)
        {
            // Both options are assigned before Init. Unlike Initialize, this constructor does not
            // touch the static Settings, so instances made here live beside the shared one.
            this.Locking = locking;
            this.Caching = caching;
            this.Init();
        }

        /// <summary>
        /// Used only by Initialize. It skips Init so that Caching can be set before Init is called.
        /// </summary>
        private LegacyAudioSettingsAccessors() : base()
        {
        }

        /// <summary>
        /// [MinOutstandingBufferLimit]: Min outstanding buffer limit
        /// </summary>
        [PolicySetting(Phase = PolicySettingsBase.Phase.Launch, Path = @"LegacyAudioSettings", Value = @"MinOutstandingBufferLimit", Default = 5, SecureDefault = 5)]
        public System.Int32 MinOutstandingBufferLimit
        {
            // The string passed to FindSetting matches the attribute's Value, here and in every
            // property below. Default and SecureDefault are equal in all of them.
            get { return FindSetting<System.Int32>(@"MinOutstandingBufferLimit"); }
        }

        /// <summary>
        /// [MaxOutstandingBufferLimit]: Max outstanding buffer limit
        /// </summary>
        [PolicySetting(Phase = PolicySettingsBase.Phase.Launch, Path = @"LegacyAudioSettings", Value = @"MaxOutstandingBufferLimit", Default = 12, SecureDefault = 12)]
        public System.Int32 MaxOutstandingBufferLimit
        {
            // The getter adds no check that this stays at or above MinOutstandingBufferLimit. With
            // both defaults the range runs from 5 to 12.
            get { return FindSetting<System.Int32>(@"MaxOutstandingBufferLimit"); }
        }

        /// <summary>
        /// [SndRecSleep]: Sound record sleep
        /// </summary>
        [PolicySetting(Phase = PolicySettingsBase.Phase.Launch, Path = @"LegacyAudioSettings", Value = @"SndRecSleep", Default = 000000004294967295, SecureDefault = 000000004294967295)]
        public System.Int32 SndRecSleep
        {
            get { return FindSetting<System.Int32>(@"SndRecSleep"); }
        }

        /// <summary>
        /// [FastAcknowledge]: Fast acknowledge
        /// </summary>
        [PolicySetting(Phase = PolicySettingsBase.Phase.Launch, Path = @"LegacyAudioSettings", Value = @"FastAcknowledge", Default = false, SecureDefault = false)]
        public System.Boolean FastAcknowledge
        {
            // The value is read as an integer and compared with zero, so a stored 2 gives true and
            // only 0 gives false. The same rule holds for SendSilence, EnableAdaptiveBuffer and
            // EnablePCMGovernor.
            get { return FindSetting<System.Int32>(@"FastAcknowledge") != 0; }
        }

        /// <summary>
        /// [SendSilence]: Send silence
        /// </summary>
        [PolicySetting(Phase = PolicySettingsBase.Phase.Launch, Path = @"LegacyAudioSettings", Value = @"SendSilence", Default = false, SecureDefault = false)]
        public System.Boolean SendSilence
        {
            get { return FindSetting<System.Int32>(@"SendSilence") != 0; }
        }

        /// <summary>
        /// [CallbackDelta]: Callback delta
        /// </summary>
        [PolicySetting(Phase = PolicySettingsBase.Phase.Launch, Path = @"LegacyAudioSettings", Value = @"CallbackDelta", Default = 0, SecureDefault = 0)]
        public System.Int32 CallbackDelta
        {
            get { return FindSetting<System.Int32>(@"CallbackDelta"); }
        }

        /// <summary>
        /// [EnableAdaptiveBuffer]: Enable adaptive buffer
        /// </summary>
        [PolicySetting(Phase = PolicySettingsBase.Phase.Launch, Path = @"LegacyAudioSettings", Value = @"EnableAdaptiveBuffer", Default = true, SecureDefault = true)]
        public System.Boolean EnableAdaptiveBuffer
        {
            // Unlike FastAcknowledge and SendSilence, this flag's attribute default is true.
            get { return FindSetting<System.Int32>(@"EnableAdaptiveBuffer") != 0; }
        }

        /// <summary>
        /// [EnablePCMGovernor]: Enable PCM flow control
        /// </summary>
        [PolicySetting(Phase = PolicySettingsBase.Phase.Launch, Path = @"LegacyAudioSettings", Value = @"EnablePCMGovernor", Default = true, SecureDefault = true)]
        public System.Boolean EnablePCMGovernor
        {
            get { return FindSetting<System.Int32>(@"EnablePCMGovernor") != 0; }
        }

        /// <summary>
        /// [PCMOutputFormat]: PCM output format
        /// </summary>
        [PolicySetting(Phase = PolicySettingsBase.Phase.Launch, Path = @"LegacyAudioSettings", Value = @"PCMOutputFormat", Default = 1, SecureDefault = 1)]
        public System.Int32 PCMOutputFormat
        {
            get { return FindSetting<System.Int32>(@"PCMOutputFormat"); }
        }

        /// <summary>
        /// [PCMSamplesPerSec]: PCM samples per second
        /// </summary>
        [PolicySetting(Phase = PolicySettingsBase.Phase.Launch, Path = @"LegacyAudioSettings", Value = @"PCMSamplesPerSec", Default = 44100, SecureDefault = 44100)]
        public System.Int32 PCMSamplesPerSec
        {
            // With its default of 44100, this setting joins PCMChannels at 2 and PCMBitsPerSample
            // at 16 to form the default format. Each of the three is read on its own, and the
            // getters do not check that they agree.
            get { return FindSetting<System.Int32>(@"PCMSamplesPerSec"); }
        }

        /// <summary>
        /// [PCMChannels]: PCM channels
        /// </summary>
        [PolicySetting(Phase = PolicySettingsBase.Phase.Launch, Path = @"LegacyAudioSettings", Value = @"PCMChannels", Default = 2, SecureDefault = 2)]
        public System.Int32 PCMChannels
        {
            get { return FindSetting<System.Int32>(@"PCMChannels"); }
        }

        /// <summary>
        /// [PCMBitsPerSample]: PCM bits per sample
        /// </summary>
        [PolicySetting(Phase = PolicySettingsBase.Phase.Launch, Path = @"LegacyAudioSettings", Value = @"PCMBitsPerSample", Default = 16, SecureDefault = 16)]
        public System.Int32 PCMBitsPerSample
        {
            get { return FindSetting<System.Int32>(@"PCMBitsPerSample"); }
        }

        /// <summary>
        /// [MaxOutstandingMillisecs]: Max outstanding ms
        /// </summary>
        [PolicySetting(Phase = PolicySettingsBase.Phase.Launch, Path = @"LegacyAudioSettings", Value = @"MaxOutstandingMillisecs", Default = 2200, SecureDefault = 2200)]
        public System.Int32 MaxOutstandingMillisecs
        {
            // Returned as FindSetting gives it, with no range check of its own in the getter. The
            // attribute default is 2200.
            get { return FindSetting<System.Int32>(@"MaxOutstandingMillisecs"); }
        }
    }
}
