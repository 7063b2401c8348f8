using System;
using Uni.Core.Base;
using Ralrelia.Guest.LayeringInfo.Framework.Services;

namespace Ralrelia.Guest.LayeringInfo.Services
{
  public partial class RefreshShellService
  {
    public void RefreshEnvironment()
    {
      try
      {
        Log.InfoFormat("Refreshing the environment");
        var attempts = _layerSettingsService.RefreshEnvironmentAttempts;
        var interval = _layerSettingsService.RefreshEnvironmentInterval;
        // WM_SETTINGCHANGE names the changed section in lParam; the string is freed when the
        // scope ends.
        using (var environment = ScopedAction.Create(_marshal.StringToHGlobalUni("Environment"), x => _marshal.FreeHGlobal(x)))
        {
          // SendMessageTimeout returns zero when the broadcast failed or timed out; it is tried
          // again every interval, at most the configured number of attempts.
          _executionService.Repeat(() =>
            {
              IntPtr result;
              return _nativeMethods.SendMessageTimeout(HwndBroadcast, WmSetttingChanged, IntPtr.Zero, environment.Value, SendMessageTimeoutFlags.AbortIfHung, EnvRefreshTimeout, out result);
            })
            .Until(r => r != IntPtr.Zero)
            .Every(interval)
            .For(TimeSpan.FromTicks(interval.Ticks * attempts)).Execute();
        }
      }
      catch (Exception e)
      {
        // Like the shell refresh, a failed environment refresh is logged only.
        Log.ErrorFormat("Error refreshing the environment: {0}", e.Message);
      }
    }
  }
}
