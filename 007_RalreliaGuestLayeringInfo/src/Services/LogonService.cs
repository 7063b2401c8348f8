/*
 * Checks the remote layering service's logon status, retrying while the query times out, and shows
 * any failure to the user in the Detail view. Whatever the outcome, it then waits for the shell
 * and refreshes it.
 */
using System;
using System.Linq;
using Uni.Core.Base.Extensions;
using Uni.Core.Contract.Results;
using Uni.Core.Handlers.Exceptions;
using Uni.Core.Interfaces;
using Uni.Core.Lifecycle;
using Uni.Core.Resources;
using Ralrelia.Guest.Core.Remote.Interfaces;
using Ralrelia.Guest.Core.Remote.Interfaces.Queries;
using Ralrelia.Guest.Core.Remote.Interfaces.Results;
using Ralrelia.Guest.LayeringInfo.Framework.Views.Interfaces;
using Ralrelia.Guest.LayeringInfo.Services.Interfaces;

namespace Ralrelia.Guest.LayeringInfo.Services
{
  public class LogonService : ILogonService
  {
    private readonly IRemoteLayeringServiceFactory _layeringServiceFactory;
    private readonly IViewManager _viewManager;
    private readonly IRefreshShellService _refreshShellService;
    private readonly IExecutionService _executionService;

    public LogonService(
      IRemoteLayeringServiceFactory layeringServiceFactory,
      IViewManager viewManager,
      IRefreshShellService refreshShellService,
      IExecutionService executionService)
    {
      _layeringServiceFactory = layeringServiceFactory;
      _viewManager = viewManager;
      _refreshShellService = refreshShellService;
      _executionService = executionService;
    }

    public int CheckStatus()
    {
      try
      {
        // The remote service comes from the factory and is disposed when this block ends,
        // including when the query throws.
        using (var layeringService = _layeringServiceFactory.ScopeResultOf(x => x.Create()))
        {
          // The query is repeated while the thrown exception or one in its chain is a
          // TimeoutException, for up to five minutes; any other exception goes to the catch below.
          _executionService.Repeat(() => layeringService.Value.QueryLogonStatus(new LogonStatusQuery()))
            .While(e => e.EnumerateChain().Any(x => x is TimeoutException))
            .For(TimeSpan.FromMinutes(5)).Execute();
        }
        return 0;
      }
      catch (Exception e)
      {
        // An ApplicationErrorException is shown as is, anything else is wrapped as a
        // LogonStatusFailed error; the returned code is still the original exception's HResult.
        Exception error = e is ApplicationErrorException
          ? e
          : GlobalizedErrorException.Create<UnexpectedFailureCategory>(ErrorMessageId.LogonStatusFailed, new UnexpectedFailureCategory(), e);
        _viewManager.Show(error, viewCategory: "Detail");
        return e.HResult;
      }
      finally
      {
        // Runs after success and failure alike, so the shell is refreshed even when the status
        // check failed.
        _refreshShellService.WaitForShellReady();
        _refreshShellService.RefreshShell();
        _refreshShellService.RefreshEnvironment();
      }
    }
  }
}
