/*
 * Delivers one layer revision through the remote layering service, then reacts to the disposition
 * flags it returns by refreshing the shell and optionally starting a follow-up command.
 */
using System.Reflection;
using log4net;
using Uni.Core.Interfaces;
using Ralrelia.Guest.Core.Remote.Interfaces;
using Ralrelia.Guest.Core.Remote.Interfaces.Commands;
using Ralrelia.Guest.Core.Remote.Interfaces.Results;
using Ralrelia.Guest.LayeringInfo.Services.Interfaces;

namespace Ralrelia.Guest.LayeringInfo.Services
{
  public class DeliveryService : IDeliveryService
  {
    private static readonly ILog Log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
    private readonly IRefreshShellService _refreshShellService;
    private readonly IRemoteLayeringService _layeringService;
    private readonly IShellRunService _runService;

    public DeliveryService(
      IRefreshShellService refreshShellService,
      IRemoteLayeringService layeringService,
      IShellRunService runService)
    {
      _refreshShellService = refreshShellService;
      _layeringService = layeringService;
      _runService = runService;
    }

    public void Deliver(long layerId, int revisionNumber, string cmd, string cmdArgs)
    {
      // Id and Revision identify the layer to composite; only the Disposition flags of the result
      // are used afterwards.
      var disposition = _layeringService.CompositeLayer(new CompositeLayerCommand
      {
        Id = layerId,
        Revision = revisionNumber
      }).Disposition;

      Log.InfoFormat("CompositeLayer completed with disposition: {0}", disposition);

      // HasFlag tests each bit on its own, so a disposition with both ShellRestartNeeded and
      // RebootNeeded still refreshes the shell and environment before the command is skipped.
      if (disposition.HasFlag(CompositeLayerDisposition.ShellRestartNeeded))
      {
        _refreshShellService.RefreshShell();
        _refreshShellService.RefreshEnvironment();
      }

      // The command runs only when one is given and the disposition does not have RebootNeeded set;
      // otherwise it is skipped without a log entry.
      if (!string.IsNullOrEmpty(cmd) && !disposition.HasFlag(CompositeLayerDisposition.RebootNeeded))
      {
        // The command and its arguments are passed through unchanged; every other argument is
        // fixed.
        _runService.Run(null, cmd, cmdArgs, null, true, false, false, false);
      }
    }
  }
}
