namespace Obrotro.Diagnostics.Wmi
{
    /// <summary>
    /// Abstraction for event launcher. It is used for the session update for now.
    /// </summary>
    public interface IWMIEventLauncher
    {
        /// <summary>
        /// Fire the session update event.
        /// </summary>
        void Fire(Obrotro_ICAService_Session_Updated evt);
    }
}
