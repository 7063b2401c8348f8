namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// The configuration of the registry filter driver.
    /// </summary>
    public interface IUniRsdConfigurationService
    {
        void Configure();
    }
}
