namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// The SID of a domain principal; ToString gives its string form.
    /// </summary>
    public interface IAdSecurityIdentifier
    {
    }
}
