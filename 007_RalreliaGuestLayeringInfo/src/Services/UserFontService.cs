/*
 * Registers extra user fonts in the session. CheckStatus returns at once when layer settings
 * report no extra fonts. Otherwise it asks a remote layering service for the fonts to install,
 * retrying on timeouts for up to five minutes, and passes any it gets to InstallFonts.
 * InstallFonts adds each font resource through native calls, logs each failure with its Win32
 * error and moves on. After the loop it broadcasts WM_FONTCHANGE so running windows refresh their
 * font lists. Exceptions raised inside CheckStatus, including from InstallFonts, are logged and
 * not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Ralrelia.Guest.Core.Remote.Interfaces;
using Ralrelia.Guest.Core.Remote.Interfaces.Queries;
using Ralrelia.Guest.Core.Remote.Interfaces.Results;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.LayeringInfo.Framework.Services;
using Ralrelia.Guest.LayeringInfo.Services.Interfaces;
using log4net;
using Uni.Core.Base.Extensions;
using Uni.Core.Interfaces;
using Uni.Core.Lifecycle;

namespace Ralrelia.Guest.LayeringInfo.Services
{
    /// <summary />
    public class UserFontService : IUserFontService
    {
        /// <summary>
        /// 0xffff is the Win32 HWND_BROADCAST handle, which sends the message to all top-level
        /// windows.
        /// </summary>
        internal static readonly IntPtr HwndBroadcast = new IntPtr(0xffff);
        /// <summary>
        /// Three seconds converted to 3000 milliseconds, the unit SendMessageTimeout expects.
        /// </summary>
        internal static readonly uint FontChangeTimeout = (uint) TimeSpan.FromSeconds(3).TotalMilliseconds;
        internal static readonly uint WM_FONTCHANGE = 0x1D;

        private static readonly ILog Log =
            LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        private readonly ILayerInfoNativeMethods _nativeMethods;
        private readonly IExecutionService _executionService;
        private readonly IRemoteLayeringServiceFactory _layeringServiceFactory;
        private readonly ILayerSettingsService _layerSettingsService;

        /// <summary />
        /// <param name="nativeMethods" />
        /// <param name="executionService" />
        /// <param name="layeringServiceFactory"></param>
        /// <param name="layerSettingsService"></param>
        public UserFontService(ILayerInfoNativeMethods nativeMethods, IExecutionService executionService,
                               IRemoteLayeringServiceFactory layeringServiceFactory, ILayerSettingsService layerSettingsService)
        {
            _nativeMethods = nativeMethods;
            _executionService = executionService;
            _layeringServiceFactory = layeringServiceFactory;
            _layerSettingsService = layerSettingsService;
        }

        /// <summary />
        public void CheckStatus()
        {
            // Zero means no extra fonts are expected, so no remote service is created at all.
            if (_layerSettingsService.ExtraUserFontsFound == 0)
            {
                return;
            }

            try
            {
                // The factory's scope wraps the created service and disposes of it when the using
                // block ends.
                using (var ls = _layeringServiceFactory.ScopeResultOf(x => x.Create()))
                {
                    // Retries the query only while the failure, or an exception in its chain, is a
                    // TimeoutException, and for no longer than five minutes; any exception that
                    // escapes is caught and logged below.
                    var extraFonts = _executionService
                        .Repeat(() => ls.Value.QueryExtraUserFonts(new ExtraFontsQuery()))
                        .While(e => e.EnumerateChain().Any(x => x is TimeoutException))
                        .For(TimeSpan.FromMinutes(5))
                        .Execute();

                    // A null result or an empty font list installs nothing and sends no
                    // font-change broadcast.
                    if (extraFonts != null && !extraFonts.ExtraFontsToInstall.IsNullOrEmpty())
                    {
                        InstallFonts(extraFonts.ExtraFontsToInstall);
                    }
                }
            }
            catch (Exception err)
            {
                Log.Error($"Exception while waiting for extra fonts\n{err}");
            }
        }

        /// <summary>
        /// Installs fonts to the sessionhost in system mode
        /// </summary>
        /// <param name="fonts"></param>
        public void InstallFonts(IEnumerable<string> fonts)
        {
            Log.Info("Registering user fonts in the system.");

            foreach (var font in fonts)
            {
                var res = _nativeMethods.AddFontResource(font);

                // Only a return value of exactly 1 counts as success; any other value logs the
                // last Win32 error and skips to the next font.
                if (res != 1)
                {
                    NativeMethodLogger.LogWin32Error(Marshal.GetLastWin32Error(),
                        "Font '" + font + "' registration failed.");
                    continue;
                }

                Log.Info("Font  '" + font + "' registration successful.");
            }

            IntPtr result;
            // Broadcast once after the whole loop, even when every registration failed; the
            // timeout keeps a hung window from blocking for more than three seconds, and the
            // result is not used.
            _nativeMethods.SendMessageTimeout(
                HwndBroadcast,
                WM_FONTCHANGE,
                IntPtr.Zero,
                IntPtr.Zero,
                SendMessageTimeoutFlags.Normal,
                FontChangeTimeout,
                out result);
        }
    }
}
