namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// A group of the domain.
    /// </summary>
    public interface IAdGroupPrincipal : IAdPrincipal
    {
        bool? IsSecurityGroup { get; }

        IAdSecurityIdentifier Sid { get; }
    }
}
