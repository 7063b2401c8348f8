using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;
using Castle.Core.Internal;
using Uni.Core.Contract.GuestServices;
using Uni.Core.EventManager.Interfaces;
using Ralrelia.Guest.Core.Remote.Interfaces;
using Ralrelia.Guest.Core.Remote.Interfaces.Commands;
using Ralrelia.Guest.Core.Remote.Interfaces.Queries;
using Ralrelia.Guest.Core.Remote.Interfaces.Results;
using Ralrelia.Guest.Core.Services.Interfaces;
using Ralrelia.Guest.LayeringService.Events;
using Ralrelia.Guest.LayeringService.Interfaces;
using Ralrelia.Guest.LayeringService.Services.Assignments.Interfaces;
using Ralrelia.Guest.LayeringService.Services.Assignments.Layers;

namespace Ralrelia.Guest.LayeringService.Remote.Services
{
    /// <summary>
    /// The service's remote calls. Each runs in the request its interceptor started for the
    /// caller, so the user is the caller.
    /// </summary>
    public class RemoteLayeringService : IRemoteLayeringService
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly IRequestService _requestService;
        private readonly IUserInfoService _userInfoService;
        private readonly ICompositingManager _compositingManager;
        private readonly IElasticLayerOnDemandFilter _onDemandFilter;
        private readonly IDataSource<IReadOnlyDictionary<ElasticLayerId, ElasticLayer>> _layers;
        private readonly IEventManager _eventManager;
        private readonly IFontService _fontService;

        public RemoteLayeringService(IRequestService requestService, IUserInfoService userInfoService, ICompositingManager compositingManager,
            IElasticLayerOnDemandFilter onDemandFilter, IDataSource<IReadOnlyDictionary<ElasticLayerId, ElasticLayer>> layers,
            IEventManager eventManager, IFontService fontService)
        {
            _requestService = requestService;
            _userInfoService = userInfoService;
            _compositingManager = compositingManager;
            _onDemandFilter = onDemandFilter;
            _layers = layers;
            _eventManager = eventManager;
            _fontService = fontService;
        }

        /// <summary>
        /// Composites the on-demand layer assigned to the caller: the revision asked for, or with
        /// none the one the assignments pick among the layer's revisions. Composited tells the
        /// layer is in place, ThisRequest that this call put it there, RequestedVersion that it is
        /// the revision asked for.
        /// </summary>
        public CompositeLayerResult CompositeLayer(CompositeLayerCommand command)
        {
            var context = _requestService.Current;
            Log.InfoFormat("Compositing layer {0} revision {1} for {2}", command.Id, command.Revision?.ToString() ?? "(latest)", context.User.Name);
            var ids = command.Revision.HasValue
                ? new[] { new ElasticLayerId(command.Id, command.Revision.Value) }
                : _layers.GetData().Keys.Where(id => id.LayerId == command.Id).ToArray();

            bool IsComposited(ILayerConfig config) => config.Layer.Id.LayerId == command.Id && config.IsConfigurationComplete;
            var layers = _userInfoService.Get(context.User).Layers;
            var before = layers.Where(IsComposited).ToList();
            using (_onDemandFilter.Activate(ids))
            {
                _compositingManager.BeginCompositingAppLayers(context);
            }
            _compositingManager.CompletePhase(CompositingPhase.MaxValue, context);

            var disposition = CompositeLayerDisposition.None;
            var layer = layers.Where(IsComposited).OrderByDescending(l => l.Layer.Id.RevisionNumber).FirstOrDefault();
            if (layer != null)
            {
                disposition |= CompositeLayerDisposition.Composited;
                if (!before.Contains(layer))
                {
                    disposition |= CompositeLayerDisposition.ThisRequest;
                }
                if (command.Revision == null || command.Revision == layer.Layer.Id.RevisionNumber)
                {
                    disposition |= CompositeLayerDisposition.RequestedVersion;
                }
            }

            Log.InfoFormat("Layer {0}: {1}", command.Id, disposition);
            return new CompositeLayerResult { Disposition = disposition };
        }

        /// <summary>
        /// Publishes the layering service event of that name; an unknown name fires nothing. The
        /// events are found by the container's scan of the assembly, as installers find classes.
        /// </summary>
        public FireEventResult FireEvent(FireEventCommand command)
        {
            var events = typeof(ILayeringServiceEvent).Assembly.GetAvailableTypes()
                .Where(t => t.IsClass && !t.IsAbstract && typeof(ILayeringServiceEvent).IsAssignableFrom(t)).ToList();
            var eventType = events.FirstOrDefault(t => string.Equals(t.Name, command.EventName, StringComparison.OrdinalIgnoreCase));
            if (eventType != null)
            {
                Log.InfoFormat("Firing {0}", eventType.Name);
                _eventManager.Publish(this, Activator.CreateInstance(eventType));
            }

            return new FireEventResult
            {
                FiredEvent = eventType != null,
                AvailableEvents = events.Select(t => t.Name).ToArray()
            };
        }

        /// <summary>
        /// A logon that failed for the caller comes back as the result's error.
        /// </summary>
        public LogonStatusResult QueryLogonStatus(LogonStatusQuery query)
        {
            var user = _requestService.Current.User;
            return new LogonStatusResult { Error = _userInfoService.Get(user)?.LogonError };
        }

        public ExtraFontsResult QueryExtraUserFonts(ExtraFontsQuery query)
        {
            return new ExtraFontsResult { ExtraFontsToInstall = _fontService.ExtraFonts };
        }
    }
}
