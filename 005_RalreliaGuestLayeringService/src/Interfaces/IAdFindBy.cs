namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// Finds principals in the domain.
    /// </summary>
    public interface IAdFindBy
    {
        /// <summary>
        /// Null when not found.
        /// </summary>
        IAdGroupPrincipal FindGroupBySidInDomain(IAdPrincipalContext ctx, string sid);

        IAdComputerPrincipal FindComputerByNameInDomain(IAdPrincipalContext ctx, string name);

        IAdUserPrincipal FindUserByDomainUserName(IAdPrincipalContext ctx, string name);
    }
}
