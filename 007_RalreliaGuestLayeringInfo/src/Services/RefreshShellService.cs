/*
 * Prompts the Windows shell to pick up changes: RefreshShell sends file-association and
 * desktop-folder change notifications, and WaitForShellReady polls until a shell window exists.
 * Native calls go through the injected ILayerInfoNativeMethods, and the length of the wait comes
 * from layer settings.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Windows;
using log4net;
using Uni.Core.Base;
using Uni.Core.Handlers.Exceptions;
using Uni.Core.Interfaces;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.Core.Services.Interfaces;
using Ralrelia.Guest.LayeringInfo.Framework.Services;
using Ralrelia.Guest.LayeringInfo.Services.Interfaces;

namespace Ralrelia.Guest.LayeringInfo.Services
{
  public partial class RefreshShellService : IRefreshShellService
  {
    private static readonly ILog Log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
    private readonly ILayerInfoNativeMethods _nativeMethods;
    private readonly IMarshal _marshal;
    private readonly IExecutionService _executionService;
    private readonly ILayerSettingsService _layerSettingsService;

    /// <summary>
    /// WM_SETTINGCHANGE and HWND_BROADCAST message values, plus a timeout named for the environment
    /// refresh, held in milliseconds: 3 seconds gives 3000.
    /// </summary>
    internal const uint WmSetttingChanged = 0x1A;
    internal static readonly IntPtr HwndBroadcast = new IntPtr(0xffff);
    internal static readonly uint EnvRefreshTimeout = (uint) TimeSpan.FromSeconds(3).TotalMilliseconds;

    public RefreshShellService(
      ILayerInfoNativeMethods nativeMethods,
      IMarshal marshal,
      IExecutionService executionService,
      ILayerSettingsService layerSettingsService)
    {
      _nativeMethods = nativeMethods;
      _marshal = marshal;
      _executionService = executionService;
      _layerSettingsService = layerSettingsService;
    }

    public void RefreshShell()
    {
      try
      {
        Log.InfoFormat("Refreshing file associations");
        // SHCNE_ASSOCCHANGED tells the shell that file type associations changed; it takes no item
        // IDs.
        _nativeMethods.SHChangeNotify(ShChangeNotifyEvents.AssocChanged, ShChangeNotifyFlags.IdList, IntPtr.Zero, IntPtr.Zero);

        object desktopFolder;
        _nativeMethods.SHGetDesktopFolder(out desktopFolder);
        IntPtr id;
        _nativeMethods.SHGetIDListFromObject(desktopFolder, out id);
        // The desktop's item ID list, allocated by SHGetIDListFromObject, is freed through ILFree
        // when this scope ends.
        using (ScopedAction.Create(id, x => _nativeMethods.ILFree(x)))
        {
          Log.InfoFormat("Refreshing the desktop folder");
          _nativeMethods.SHChangeNotify(ShChangeNotifyEvents.UpdateDirectory, ShChangeNotifyFlags.FlushNoWait, id, IntPtr.Zero);
        }
      }
      catch (Exception e)
      {
        // Failures are logged and swallowed, so a refresh problem does not abort the logon or
        // delivery flow.
        Log.ErrorFormat("Error refreshing the shell: {0}", e.Message);
      }
    }

    public void WaitForShellReady()
    {
      Log.InfoFormat("Waiting for Shell");
      var timeout = _layerSettingsService.WaitForShellTimeout;
      IntPtr hwnd;
      try
      {
        // Polls GetShellWindow every 100 ms until it returns a non-zero handle, giving up after
        // the configured timeout.
        hwnd = _executionService.Repeat(() => _nativeMethods.GetShellWindow())
        .Until(w => w != IntPtr.Zero)
        .Every(TimeSpan.FromSeconds(0.1))
        .For(timeout).Execute();
      }
      catch (TimeoutException)
      {
        // The wait gives up with a TimeoutException when the time runs out.
        hwnd = IntPtr.Zero;
      }
      // A timeout is only logged; the method returns normally, and callers go on to refresh the
      // shell anyway.
      if (hwnd == IntPtr.Zero)
      {
        Log.ErrorFormat("Timed out waiting for Shell after {0} minutes", timeout);
      }
      Log.InfoFormat("Done waiting for Shell");
    }
  }
}
