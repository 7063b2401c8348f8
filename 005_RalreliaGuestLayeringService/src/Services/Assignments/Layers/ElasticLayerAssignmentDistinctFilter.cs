/*
 * Keeps only the first assignment seen for each layer id and drops later ones, even when they name
 * another revision. Which revision survives therefore depends on the order of the incoming
 * sequence. ApplyTo is an iterator, so it does nothing until it is enumerated. The summary of
 * removed items is written only when enumeration reaches the end. The filter asks to run first
 * among the filters.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using log4net;
using Uni.Core.Base.Extensions;
using Ralrelia.Guest.LayeringService.Services.Assignments.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services.Assignments.Layers
{
    public class ElasticLayerAssignmentDistinctFilter : IAssignmentFilter<ElasticLayer, ElasticLayerId>
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        public IEnumerable<AggregateAssignment<ElasticLayer, ElasticLayerId>> ApplyTo(IEnumerable<AggregateAssignment<ElasticLayer, ElasticLayerId>> assignments)
        {
            // Maps each layer id to the assignments removed for it. An empty list means only the
            // kept assignment was seen for that id.
            var dealtWith = new Dictionary<long, List<AggregateAssignment<ElasticLayer, ElasticLayerId>>>();
            // Null assignments are skipped. They are neither yielded nor recorded as removed.
            foreach (var assignment in assignments.Where(x => x != null))
            {
                var layerId = assignment.ItemId.LayerId;
                // Example: for the input (5,3), (5,2), (7,1), the filter yields (5,3) and (7,1)
                // and records (5,2) under key 5.
                if (dealtWith.Keys.Contains(layerId))
                {
                    dealtWith[layerId].Add(assignment);
                    continue;
                }

                dealtWith[layerId] = new List<AggregateAssignment<ElasticLayer, ElasticLayerId>>();
                yield return assignment;
            }

            // This runs only after the caller has consumed the whole sequence. A caller that stops
            // early, for example with First(), gets no log.
            this.WriteRemovedItems(dealtWith);
        }

        private void WriteRemovedItems(Dictionary<long, List<AggregateAssignment<ElasticLayer, ElasticLayerId>>> dealtWith)
        {
            var sb = new StringBuilder();
            sb.Append("The following revision(s) were removed by the EL Assignment Distinct Filter:");
            sb.AppendLine();
            sb.Append("Layer Name: (LayerId, RevisionNumber), ...");
            sb.AppendLine();

            var anyRemoved = false;
            // Only layers with at least one removal produce a line. anyRemoved keeps the header
            // from being logged on its own.
            foreach (var items in dealtWith.Keys.Select(key => dealtWith[key]).Where(items => items.Count != 0))
            {
                // The name comes from the first removed entry. When its Item is null, GetLayerName
                // gives "<unknown>".
                sb.AppendFormat("{0}: {1}", this.GetLayerName(items.FirstOrDefault(x => x != null)), items.Select(x => $"({x.ItemId.LayerId}, {x.ItemId.RevisionNumber})").ToStringWithSeparator());
                sb.AppendLine();
                anyRemoved = true;
            }

            if (anyRemoved)
            {
                Log.InfoFormat(sb.ToString());
            }
        }

        private string GetLayerName(AggregateAssignment<ElasticLayer, ElasticLayerId> assignment)
        {
            if (assignment?.Item == null)
            {
                return "<unknown>";
            }

            return assignment.Item.Name;
        }

        public ExecutionOrder ExecutionOrderPreference => ExecutionOrder.First;
    }
}
