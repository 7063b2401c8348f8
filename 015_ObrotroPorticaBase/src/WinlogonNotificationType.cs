namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Notifications delivered by the Winlogon hook.
    /// </summary>
    public enum WinlogonNotificationType
    {
        PreLogon,
        PreLogoff,
        ShutdownReboot,
        ShutdownPowerOff
    }
}
