namespace Obrotro.GroupPolicy.Accessors
{
    /// <summary>
    /// Whether a setting is locked to policy. Unlocked, a local value under SOFTWARE\Obrotro
    /// overrides the policy under SOFTWARE\Policies\Obrotro, the order Portica itself uses for its
    /// own key; locked (Forced), local values are not honoured. Values written for the accessor's
    /// session always come first (PolicySettingsBase).
    /// </summary>
    public enum LockSetting
    {
        /// <summary>Local values are honoured and override the policy.</summary>
        None,
        Local = None,
        LOCAL_AND_POLICY = None,
        Agent = None,
        CachedPolicy = None,
        Exclusive = None,
        FORCE_USE_ICAFILE = None,

        /// <summary>Only the policy and the default count; local values are not honoured.</summary>
        Forced,
    }
}
