/*
 * Contract for refreshing the shell and the environment, and for waiting until the shell is ready.
 */
namespace Ralrelia.Guest.LayeringInfo.Services.Interfaces
{
  public interface IRefreshShellService
  {
    void RefreshShell();
    void RefreshEnvironment();
    void WaitForShellReady();
  }
}
