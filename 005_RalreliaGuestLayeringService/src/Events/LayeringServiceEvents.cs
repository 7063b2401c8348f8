/*
 * Data-less marker events implementing the layering service event interface.
 */
namespace Ralrelia.Guest.LayeringService.Events
{
    public class CheckVolumeStateEvent : ILayeringServiceEvent
    {
    }

    public class RefreshLocalMachineGroupsEvent : ILayeringServiceEvent
    {
    }
}
