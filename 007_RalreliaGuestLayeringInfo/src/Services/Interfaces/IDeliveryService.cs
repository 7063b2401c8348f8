/*
 * Contract for delivering a layer revision together with a command and its arguments.
 */
namespace Ralrelia.Guest.LayeringInfo.Services.Interfaces
{
  public interface IDeliveryService
  {
    void Deliver(long layerId, int revisionNumber, string cmd, string cmdArgs);
  }
}
