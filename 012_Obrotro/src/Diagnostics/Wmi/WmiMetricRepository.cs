using System.Collections.Generic;
using System.Linq;

namespace Obrotro.Diagnostics.Wmi
{
    /// <summary>
    /// Keeps the published metrics by object id. A metric is published on its first update and
    /// revoked when its object id is purged; later updates change the published object itself.
    /// </summary>
    public class WmiMetricRepository : IWmiMetricRepository
    {
        private readonly IWmiPublisher _publisher;
        private readonly Dictionary<string, List<Obrotro_WMIObject>> _metrics = new Dictionary<string, List<Obrotro_WMIObject>>();

        public WmiMetricRepository() : this(new WMIHelper())
        {
        }

        public WmiMetricRepository(IWmiPublisher publisher)
        {
            _publisher = publisher;
        }

        /// <summary>
        /// The published metric of type T for this id, or a new one that is not yet published.
        /// </summary>
        public T GetMetric<T>(string objectId) where T : Obrotro_WMIObject, new()
        {
            lock (_metrics)
            {
                List<Obrotro_WMIObject> published;
                T metric = _metrics.TryGetValue(objectId, out published) ? published.OfType<T>().FirstOrDefault() : null;
                return metric ?? new T { ObjectId = objectId };
            }
        }

        public void UpdateMetric<T>(T metric) where T : Obrotro_WMIObject, new()
        {
            lock (_metrics)
            {
                List<Obrotro_WMIObject> published;
                if (!_metrics.TryGetValue(metric.ObjectId, out published))
                {
                    published = new List<Obrotro_WMIObject>();
                }
                if (!published.Contains(metric))
                {
                    // Kept only once published, so a failed publish is tried again on the next update.
                    _publisher.Publish(metric);
                    published.Add(metric);
                    _metrics[metric.ObjectId] = published;
                }
            }
        }

        public void PurgeMetrics(string objectId)
        {
            lock (_metrics)
            {
                List<Obrotro_WMIObject> published;
                if (_metrics.TryGetValue(objectId, out published))
                {
                    _metrics.Remove(objectId);
                    published.ForEach(_publisher.Revoke);
                }
            }
        }
    }
}
