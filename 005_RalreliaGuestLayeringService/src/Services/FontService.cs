using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;
using Microsoft.Win32;
using Uni.Core.Interfaces;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.LayeringService.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services
{
    /// <summary>
    /// Fonts a layer installs are in its Fonts key, which the session loaded before the layer came.
    /// Once every layer of the logon is in, the fonts of the layers that the image lacks are the
    /// extra fonts the user's session loads (LayerInfo asks for them when ExtraUserFontsFound is
    /// not 0).
    /// </summary>
    internal class FontService : IFontService
    {
        private const string FontsRegKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts";
        private const string LayerPrefix = @"Registry\Machine";

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly ILayerSettingsService _layerSettingsService;
        private readonly IRegistryRoot _registryRoot;
        private readonly object _mutex = new object();
        private readonly HashSet<string> _imageFonts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _layerFonts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private int _layerCountConfig;
        private int _layerFailedCount;
        private int _layersCounted;

        public FontService(ILayerSettingsService layerSettingsService, IRegistryRoot registryRoot)
        {
            _layerSettingsService = layerSettingsService;
            _registryRoot = registryRoot;
        }

        public string[] ExtraFonts { get; private set; } = new string[0];

        public void InitializeFontService(int layerCount)
        {
            if (_layerSettingsService.ExtraUserFontsDisabled)
            {
                return;
            }

            var imageFonts = ReadFonts(FontsRegKey, "image");
            lock (_mutex)
            {
                _layerCountConfig = layerCount;
                _layersCounted = 0;
                _layerFailedCount = 0;
                _layerFonts.Clear();
                _imageFonts.Clear();
                _imageFonts.UnionWith(imageFonts);
            }
        }

        public void AddFontsFromLayer(long layerId, int revisionNumber, long priority)
        {
            if (_layerSettingsService.ExtraUserFontsDisabled)
            {
                return;
            }

            var layerFonts = ReadFonts(string.Format(@"RSD_VIRTP{0:X}V0R{1}\{2}\{3}", layerId, revisionNumber, LayerPrefix, FontsRegKey),
                string.Format("{0}.R{1} layer", layerId, revisionNumber));
            lock (_mutex)
            {
                _layerFonts.UnionWith(layerFonts);
                _layersCounted++;
            }
            EvaluateForFinishPhase();
        }

        public void AddToFailedLayerCount()
        {
            if (_layerSettingsService.ExtraUserFontsDisabled)
            {
                return;
            }

            lock (_mutex)
            {
                _layerFailedCount++;
            }
            EvaluateForFinishPhase();
        }

        public void FinishBuildingFontEntryList()
        {
            if (_layerSettingsService.ExtraUserFontsDisabled)
            {
                return;
            }

            lock (_mutex)
            {
                ExtraFonts = _layerFonts.Except(_imageFonts, StringComparer.OrdinalIgnoreCase).ToArray();
            }
            Log.InfoFormat("{0} extra user fonts found: {1}", ExtraFonts.Length, string.Join(", ", ExtraFonts));
            _layerSettingsService.ExtraUserFontsFound = ExtraFonts.Length;
        }

        /// <summary>
        /// The list is finished once the layers counted are all the layers that did not fail.
        /// </summary>
        private void EvaluateForFinishPhase()
        {
            bool finished;
            lock (_mutex)
            {
                Log.InfoFormat("Processed fonts of {0} of {1} layers (with {2} failing layers)", _layersCounted,
                    _layerCountConfig - _layerFailedCount, _layerFailedCount);
                finished = _layersCounted == _layerCountConfig - _layerFailedCount;
            }
            if (finished)
            {
                FinishBuildingFontEntryList();
            }
        }

        /// <summary>
        /// The font files a Fonts key names; a missing key has none, a failure is logged.
        /// </summary>
        private List<string> ReadFonts(string fontsKeyPath, string source)
        {
            try
            {
                using (var key = _registryRoot.LocalMachine.OpenSubKey(fontsKeyPath, RegistryKeyPermissionCheck.ReadSubTree))
                {
                    var fonts = key?.GetValueNames().Select(n => key.GetValue(n) as string).Where(f => !string.IsNullOrEmpty(f)).ToList() ?? new List<string>();
                    Log.InfoFormat("{0} fonts in the {1}", fonts.Count, source);
                    return fonts;
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Exception while reading the fonts of the {0}: {1}", source, ex);
                return new List<string>();
            }
        }
    }
}
