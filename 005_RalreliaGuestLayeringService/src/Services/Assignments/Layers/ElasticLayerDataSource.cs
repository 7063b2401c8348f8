/*
 * Builds a dictionary of every layer revision, keyed by ElasticLayerId, from a LayerInfoFile
 * provided by the source it depends on. Each revision of each layer becomes one ElasticLayer. Its
 * compositing phase is the layer's own value, or DefaultPhase when the layer has none, passed
 * through AtMost with MaxPhase. The phase settings are read again and logged on every translation.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;
using Uni.Core.Base.Extensions;
using Uni.Core.Contract.GuestServices;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.Core.Services.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services.Assignments.Layers
{
    public class ElasticLayerDataSource : DependentDataSource<IReadOnlyDictionary<ElasticLayerId, ElasticLayer>, LayerInfoFile>
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly ILayerSettingsService _settings;

        public ElasticLayerDataSource(IDataSource<LayerInfoFile> source, ILayerSettingsService settings) : base(source)
            => _settings = settings;
        
        protected override IReadOnlyDictionary<ElasticLayerId, ElasticLayer> Translate(LayerInfoFile source)
        {
            var phaseSettings = _settings.CompositingPhaseSettings;
            Log.InfoFormat("Compositing phase settings: Default={0}, Max={1}", phaseSettings.DefaultPhase, phaseSettings.MaxPhase);

            // ToDictionary throws when two revisions produce the same (layer, revision) Id. A
            // layer with no revisions adds no entries.
            return source.LayerInfos
                .SelectMany(l => l.RevisionInfos, (l, r) => new ElasticLayer(l, r, (l.CompositingPhase ?? phaseSettings.DefaultPhase).AtMost(phaseSettings.MaxPhase)))
                .ToDictionary(l => l.Id);
        }
    }
}
