namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Represents the types of application notifications that can be shared with the Broker
    /// </summary>
    public enum AppEventNotificationType
    {
        AppLaunch = 0,
        /// <summary>
        /// Values are implicit and count up from 0.
        /// </summary>
        AppKilled,
    };
}
