namespace Obrotro.Diagnostics.Wmi
{
    /// <summary>
    /// The metric don't required to track history. so, it is just simple implementation.
    /// </summary>
    public interface IWmiMetricRepository
    {
        /// <summary>
        /// Get the metric 
        /// </summary>
        T GetMetric<T>(string objectId) where T : Obrotro_WMIObject, new();

        /// <summary>
        /// Just update it.
        /// </summary>
        void UpdateMetric<T>(T metric) where T : Obrotro_WMIObject, new();

        /// <summary>
        /// Purge it.
        /// </summary>
        void PurgeMetrics(string objectId);
    }
}
