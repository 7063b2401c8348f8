using System.Collections.Generic;
using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.GroupPolicy.GpfxObjects
{
    /// <summary>
    /// Accessors to the virtual channel policies of a session: which client devices are redirected.
    /// </summary>
    public class VirtualChannelAccessors : PolicySettingsBase
    {
        /// <summary>Reads the values of one session, falling back to the machine-wide ones.</summary>
        /// <param name="sessionId">a terminal server session id</param>
        public VirtualChannelAccessors(int sessionId)
        {
            // The session has to be set before Init resolves it.
            ExplicitSession = sessionId;
            // This class has no machine-wide constructor, so every instance is tied to one
            // session.
            Init();
        }

        /// <summary>
        /// Every setting here is in the Session phase. As with the other bool properties, any
        /// non-zero stored integer reads as true. AllowDriveRedir and the per-type drive flags
        /// below all default to true. Each is read on its own, and nothing here combines them.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "VCPolicies", Value = "AllowDriveRedir",
            Default = true, SecureDefault = true)]
        public bool AllowDriveRedir { get { return FindSetting<int>(nameof(AllowDriveRedir)) != 0; } }

        [PolicySetting(Phase = Phase.Session, Path = "VCPolicies", Value = "AllowFloppyDrives",
            Default = true, SecureDefault = true)]
        public bool AllowFloppyDrives { get { return FindSetting<int>(nameof(AllowFloppyDrives)) != 0; } }

        [PolicySetting(Phase = Phase.Session, Path = "VCPolicies", Value = "AllowFixedDrives",
            Default = true, SecureDefault = true)]
        public bool AllowFixedDrives { get { return FindSetting<int>(nameof(AllowFixedDrives)) != 0; } }

        [PolicySetting(Phase = Phase.Session, Path = "VCPolicies", Value = "AllowNetworkDrives",
            Default = true, SecureDefault = true)]
        public bool AllowNetworkDrives { get { return FindSetting<int>(nameof(AllowNetworkDrives)) != 0; } }

        [PolicySetting(Phase = Phase.Session, Path = "VCPolicies", Value = "AllowCdromDrives",
            Default = true, SecureDefault = true)]
        public bool AllowCdromDrives { get { return FindSetting<int>(nameof(AllowCdromDrives)) != 0; } }

        [PolicySetting(Phase = Phase.Session, Path = "VCPolicies", Value = "AllowRemoveableDrives",
            Default = true, SecureDefault = true)]
        public bool AllowRemoveableDrives { get { return FindSetting<int>(nameof(AllowRemoveableDrives)) != 0; } }

        /// <summary>
        /// Mapped drives are writable unless this reads true. It is read separately from the drive
        /// flags above.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "VCPolicies", Value = "ReadOnlyMappedDrive",
            Default = false, SecureDefault = false)]
        public bool ReadOnlyMappedDrive { get { return FindSetting<int>(nameof(ReadOnlyMappedDrive)) != 0; } }

        [PolicySetting(Phase = Phase.Session, Path = "VCPolicies", Value = "UseAsyncWrites",
            Default = false, SecureDefault = false)]
        public bool UseAsyncWrites { get { return FindSetting<int>(nameof(UseAsyncWrites)) != 0; } }

        [PolicySetting(Phase = Phase.Session, Path = "VCPolicies", Value = "AllowClipboardRedir",
            Default = true, SecureDefault = true)]
        public bool AllowClipboardRedir { get { return FindSetting<int>(nameof(AllowClipboardRedir)) != 0; } }

        [PolicySetting(Phase = Phase.Session, Path = "VCPolicies", Value = "AllowPrinterRedir",
            Default = true, SecureDefault = true)]
        public bool AllowPrinterRedir { get { return FindSetting<int>(nameof(AllowPrinterRedir)) != 0; } }

        [PolicySetting(Phase = Phase.Session, Path = "VCPolicies", Value = "AllowAudioRedirection",
            Default = true, SecureDefault = true)]
        public bool AllowAudioRedirection { get { return FindSetting<int>(nameof(AllowAudioRedirection)) != 0; } }

        /// <summary>
        /// COM and LPT port redirection default to off, unlike the drive, clipboard, printer and
        /// audio redirections above.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "VCPolicies", Value = "AllowComPortRedirection",
            Default = false, SecureDefault = false)]
        public bool AllowComPortRedirection { get { return FindSetting<int>(nameof(AllowComPortRedirection)) != 0; } }

        [PolicySetting(Phase = Phase.Session, Path = "VCPolicies", Value = "AllowLptPortRedirection",
            Default = false, SecureDefault = false)]
        public bool AllowLptPortRedirection { get { return FindSetting<int>(nameof(AllowLptPortRedirection)) != 0; } }

        /// <summary>
        /// The default is an empty array rather than null.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "VCPolicies", Value = "VirtualChannelWhiteList",
            Default = new string[] { }, SecureDefault = new string[] { })]
        public IEnumerable<string> VirtualChannelWhiteList { get { return FindSetting<IEnumerable<string>>(nameof(VirtualChannelWhiteList)); } }
    }
}
