namespace Ralrelia.Guest.LayeringService.Events
{
    /// <summary>
    /// Marks the events the layering service publishes, so they can be fired by name.
    /// </summary>
    public interface ILayeringServiceEvent
    {
    }
}
