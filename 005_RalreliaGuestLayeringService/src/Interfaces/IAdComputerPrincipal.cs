namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// A computer of the domain.
    /// </summary>
    public interface IAdComputerPrincipal : IAdPrincipal
    {
    }
}
