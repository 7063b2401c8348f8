using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.GroupPolicy.GpfxObjects
{
    /// <summary>
    /// Accessors to the graphics policies that set up the thinwire channel. The defaults are the
    /// thinwire built-in values.
    /// </summary>
    public class GraphicsAccessors : PolicySettingsBase
    {
        /// <summary>Reads the values of one session, falling back to the machine-wide ones.</summary>
        /// <param name="sessionId">a terminal server session id</param>
        public GraphicsAccessors(int sessionId)
        {
            // The session has to be set before Init resolves it.
            ExplicitSession = sessionId;
            Init();
        }

        /// <summary>Reads machine-wide values with the given locking and caching.</summary>
        /// <param name="locking">whether local values may override the policy</param>
        /// <param name="caching">when the registry is read</param>
        public GraphicsAccessors(LockSetting locking, CacheSetting caching)
        {
            // Init applies both, so they are set first.
            Locking = locking;
            Caching = caching;
            Init();
        }

        [PolicySetting(Phase = Phase.Session, Path = "GraphicsPolicies", Value = "FramesPerSecond",
            Default = 24, SecureDefault = 24)]
        public int FramesPerSecond { get { return FindSetting<int>(nameof(FramesPerSecond)); } }

        /// <summary>Bandwidth threshold of the persistent cache, in bits per second.</summary>
        [PolicySetting(Phase = Phase.Session, Path = "GraphicsPolicies", Value = "PersistentCache",
            Default = 3000000, SecureDefault = 3000000)]
        public int PersistentCache { get { return FindSetting<int>(nameof(PersistentCache)); } }

        [PolicySetting(Phase = Phase.Session, Path = "GraphicsPolicies", Value = "AllowQueueandToss",
            Default = true, SecureDefault = true)]
        public bool AllowQueueandToss { get { return FindSetting<int>(nameof(AllowQueueandToss)) != 0; } }

        [PolicySetting(Phase = Phase.Session, Path = "GraphicsPolicies", Value = "AllowImageCaching",
            Default = true, SecureDefault = true)]
        public bool AllowImageCaching { get { return FindSetting<int>(nameof(AllowImageCaching)) != 0; } }

        [PolicySetting(Phase = Phase.Session, Path = "GraphicsPolicies", Value = "DisplayDegradePolicy",
            Default = EnumDisplayDegrade.Terminate, SecureDefault = EnumDisplayDegrade.Terminate)]
        public EnumDisplayDegrade DisplayDegradePolicy { get { return FindSetting<EnumDisplayDegrade>(nameof(DisplayDegradePolicy)); } }

        [PolicySetting(Phase = Phase.Session, Path = "GraphicsPolicies", Value = "DisplayDegradeNotifyUser",
            Default = true, SecureDefault = true)]
        public bool DisplayDegradeNotifyUser { get { return FindSetting<int>(nameof(DisplayDegradeNotifyUser)) != 0; } }

        /// <summary>Kilobytes.</summary>
        [PolicySetting(Phase = Phase.Session, Path = "GraphicsPolicies", Value = "MaxDisplayMemory",
            Default = 8000, SecureDefault = 8000)]
        public int MaxDisplayMemory { get { return FindSetting<int>(nameof(MaxDisplayMemory)); } }

        [PolicySetting(Phase = Phase.Session, Path = "GraphicsPolicies", Value = "TWAINRedirectionEnable",
            Default = true, SecureDefault = true)]
        public bool TWAINRedirectionEnable { get { return FindSetting<int>(nameof(TWAINRedirectionEnable)) != 0; } }
    }
}
