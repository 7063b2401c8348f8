using Uni.Core.Lifecycle;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    public interface IAdPrincipalContextFactory : IRelease
    {
        IAdPrincipalContext Create();
    }
}
