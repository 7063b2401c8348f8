namespace Ralrelia.Guest.Core.LayerSettings
{
    /// <summary>
    /// The values of the DomainLogon setting. A reverted O/S disk holds the default, 0, so only a
    /// disk that was not reverted still holds the phase a former logon wrote.
    /// </summary>
    public enum DomainLogon
    {
        LogonStartedCleanly = 0,
        LogonStartedPhase2 = 2
    }
}
