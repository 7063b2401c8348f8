using Ralrelia.Guest.LayeringService.Services.Assignments.Layers;
using Uni.Core.Contract.GuestServices;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// Attaches the layers assigned to a user and hands them to the filter driver, phase by phase.
    /// </summary>
    public interface ICompositingManager
    {
        void BeginCompositingUserLayer(IRequestContext context, ElasticLayer userLayer);

        void BeginCompositingAppLayers(IRequestContext context);

        void CompletePhase(CompositingPhase phase, IRequestContext context);
    }
}
