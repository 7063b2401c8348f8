using System.Threading.Tasks;
using static Uni.Core.Contract.GuestServices.LayerWinServices;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// The Windows services installed in a user layer.
    /// </summary>
    public interface IUserServicesService
    {
        void ProcessUserLayerServices(string volumePath);

        Task FinalizeUserServices();

        int GetStartValueForUserService(LayerWinService service, int appLayerStart);
    }
}
