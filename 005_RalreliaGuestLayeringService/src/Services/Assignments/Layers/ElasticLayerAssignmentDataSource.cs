/*
 * Merges the user-layer lists from all sources into a single lookup. Each UserLayerInfo is
 * expanded into one ElasticLayerAssignment per LayerAssignment, and the results are grouped by
 * Sid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Uni.Core.Contract.GuestServices;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.Core.Services.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services.Assignments.Layers
{
    public class ElasticLayerAssignmentDataSource : CombinedDataSource<ILookup<string, ElasticLayerAssignment>, IList<UserLayerInfo>>
    {
        public ElasticLayerAssignmentDataSource(IDataSource<IList<UserLayerInfo>>[] sources) : base(sources) {}

        protected override ILookup<string, ElasticLayerAssignment> Translate(IEnumerable<IList<UserLayerInfo>> sources)
        {
            // Sid matching ignores case, so records from different sources that share a Sid fall
            // under one key. A record with no assignments adds nothing to the lookup.
            return sources.SelectMany(x => x)
                .SelectMany(x => x.LayerAssignments, (layerInfo, layerAssignment) => new ElasticLayerAssignment(layerInfo, layerAssignment))
                .ToLookup(x => x.Sid, StringComparer.OrdinalIgnoreCase);
        }
    }
}
