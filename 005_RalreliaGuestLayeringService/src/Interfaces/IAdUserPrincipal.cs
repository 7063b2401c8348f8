namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// A user of the domain.
    /// </summary>
    public interface IAdUserPrincipal : IAdPrincipal
    {
    }
}
