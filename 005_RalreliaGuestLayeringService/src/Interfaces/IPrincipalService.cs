namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// The static members of the directory Principal class.
    /// </summary>
    public interface IPrincipalService
    {
    }
}
