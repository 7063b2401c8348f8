using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.GroupPolicy.GpfxObjects
{
    /// <summary>
    /// Accessors to the multimedia policies of a session.
    /// </summary>
    public class MultiMediaAccessors : PolicySettingsBase
    {
        /// <summary>Reads the values of one session, falling back to the machine-wide ones.</summary>
        /// <param name="sessionId">a terminal server session id</param>
        public MultiMediaAccessors(int sessionId)
        {
            // The session has to be set before Init resolves it.
            ExplicitSession = sessionId;
            Init();
        }

        [PolicySetting(Phase = Phase.Session, Path = "MultiMediaPolicies", Value = "EnableRAVE",
            Default = true, SecureDefault = true)]
        public bool EnableRAVE { get { return FindSetting<int>(nameof(EnableRAVE)) != 0; } }
    }
}
