using System;
using System.Diagnostics.CodeAnalysis;
using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.ICA
{
    /// <summary>
    /// This class provides application specific read access to group policy settings.  When a
    /// GraphicsSettingsAccessors instance is created, all of the registry keys are
    /// captured as per the lifetime controlling parameters and internal logic.
    /// </summary>
    /// <remarks>
    /// This class is designed this way so that only those policy settings that are sufficiently
    /// popular to justify their existence should be included in this file..  Most settings should
    /// only be accessed within special settings agents, where use of this class would be overkill.
    /// </remarks>
    [SuppressMessage("Microsoft.Maintainability", "CA1506")]  // "avoid excessive complexity"
    public class GraphicsSettingsAccessors : Obrotro.GroupPolicy.Accessors.PolicySettingsBase
    {
        /// <summary>
        /// Singleton instance of this class.
        /// </summary>
        /// <remarks>
        /// To avoid constantly re-querying group policy for additional sets of
        /// settings, call Initialize during application startup and then use the
        /// Settings object for all access.
        /// </remarks>
        public static GraphicsSettingsAccessors Settings { get; private set; }

        /// <summary>
        /// Initialization for the singleton instance.  This form does not preload the singleton
        /// instance.  This method should be called no more than once per application.
        /// </summary>
        public static void Initialize() { Initialize(false); }

        /// <summary>
        /// Initialization for the singleton instance.   This method should be called once per
        /// application (typically as part of application startup) and never more than that.  Use
        /// this form to force the creation of the singleton to be slightly pre-emptive.
        /// </summary>
        /// <param name="preload">Preload the singleton</param>
        /// <exception cref="InvalidOperationException">
        /// When the singleton instance has already been created.
        /// </exception>
        public static void Initialize(bool preload)
        {
            // Settings is set just below, so a second call lands here instead of quietly replacing
            // the instance that callers may already hold.
            if (Settings != null) throw new InvalidOperationException(
                "GraphicsSettingsAccessors.Initialize called repeatedly");

            // Settings is published before Init runs, so while Init is still working other code
            // can already see an instance that is not yet initialized.
            Settings = new GraphicsSettingsAccessors();
            // Preload is applied only after construction and before Init, which is the one point
            // where it can still change how the settings are captured.
            if (preload) Settings.Caching = CacheSetting.Preload;
            Settings.Init();
        }

        /// <summary>
        /// Constructor for use when impersonating a user session for the RSoP level.
        /// </summary>
        /// <param name="sessionId">a terminal server session id</param>
        public GraphicsSettingsAccessors(int sessionId) {
            // Init snapshots the policy settings, so the session id has to be in place first or
            // the capture would use the process's own context instead of this session's.
            ExplicitSession = sessionId;  // set before calling Init!
            Init();
        }

        /// <summary>
        /// Constructor for use when impersonating a user session for the RSoP level.
        /// </summary>
        /// <param name="sessionKey">a key to a notional user session</param>
        public GraphicsSettingsAccessors(Guid sessionKey) {
            // Init captures the policy settings straight away, so the session key must be assigned
            // before it runs or the values would not be read for this notional session.
            ExplicitSessionKey = sessionKey;  // set before calling Init!
            Init();
        }

        /// <summary>
        /// Constructor for use when you want to specify your caching.
        /// </summary>
        /// <param name="locking">Whether locks are used when fetching policy</param>
        /// <param name="caching">How much caching to do</param>
        public GraphicsSettingsAccessors(LockSetting locking, CacheSetting caching) {
            // Init consults the locking and caching modes while it gathers settings, so both must
            // be assigned before it runs; changing them afterwards has no effect on what was
            // already captured.
            Locking = locking;     // set before calling Init!
            Caching = caching;
            Init();
        }

        /// <summary>
        /// The parameterless constructor skips Init so that Initialize can adjust the caching mode
        /// first and then call Init itself.
        /// </summary>
        private GraphicsSettingsAccessors() {}

        /// <summary>
        /// Whether SpeedScreen Multimedia Acceleration is disabled while shadowing.  The setting
        /// is read as disabled when its value is nonzero.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.Connect,
            Path = @"GraphicsSettings", Value = @"SpeedScreenMultimediaShadowDisable",
            Default = true, SecureDefault = true)]
        public bool SpeedScreenMultimediaShadowDisable {
            // FindSetting reads the value as an int, so any nonzero number counts as disabled and
            // only an explicit zero turns acceleration back on; with no value configured the
            // attribute default of true applies.
            get { return FindSetting<int>("SpeedScreenMultimediaShadowDisable") != 0; }
        }

        /// <summary>
        /// To specify size of a chuck of shadow bitmap sent to clients (in bytes).
        /// </summary>
        /// <remarks>
        /// This control allows you to configure the ability of the Shadow-browsed native bitmaps
        /// before sending to clients. It allows you to specify the size of a chuck(in bytes) of
        /// shadow bitmap, The Shadow-browsed data is partitioned and each part is sent from server
        /// to clients approximately one after another before sending whole native bitmap. By this
        /// you can uniform the data transmission and reduce the huge network traffic.
        /// 
        /// <para>
        /// If you press to enable this control, you can configure the ability of the Shadow-browsed
        /// native bitmaps before sending to clients. It allows you to specify the size of a
        /// chuck(in bytes) of shadow bitmaps, the Shadow-browsed data is partitioned and each part
        /// is sent from server to clients approximately one after another before sending whole
        /// native bitmap. By this you can uniform the data transmission and reduce the huge network
        /// traffic. In addition, you can control the amount of data sent in one partition.
        /// </para>
        /// If you disable, or do not configure this control, SpeedBrowse Chunk size use a default
        /// vaule 1024.
        /// </remarks>
        [PolicySettingAttribute(Phase = Phase.Connect,
            Path = @"GraphicsPolicies", Value = @"SpeedBrowseChunkSize",
            Default = 0x400, SecureDefault = 0x400)]
        public int SpeedBrowseChunkSize => FindSetting<int>("SpeedBrowseChunkSize");

        /// <summary>
        /// Enables multi-packet flow control and specifies the maximum percentage of data that can
        /// be transmitted before an acknowledgement signal is returned. Flow control prevents
        /// network-constrained connections from becoming flooded with graphics sent from the
        /// server.
        /// </summary>
        /// <remarks>
        /// 
        /// <para>
        /// If you enable this setting, multi-packet flow control will be activated, and the
        /// specified value defines the maximum percentage of data that can be transmitted before an
        /// acknowledgement signal is returned. By default, multi-packet flow control is disabled.
        /// </para>
        /// 
        /// <para>
        /// If you disable or do not configure this setting, multi-packet flow control will use a
        /// default value of 10%.
        /// </para>
        /// </remarks>
        [PolicySettingAttribute(Phase = Phase.Connect,
            Path = @"GraphicsPolicies", Value = @"OutstandingDataPercent",
            Default = 10, SecureDefault = 10)]
        public int OutstandingDataPercent => FindSetting<int>("OutstandingDataPercent");
    }
}
