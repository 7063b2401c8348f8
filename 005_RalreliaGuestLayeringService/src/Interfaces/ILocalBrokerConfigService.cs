namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// Settings the service writes for the local broker.
    /// </summary>
    public interface ILocalBrokerConfigService
    {
        void UpdateAutoLogonTimeout();
    }
}
