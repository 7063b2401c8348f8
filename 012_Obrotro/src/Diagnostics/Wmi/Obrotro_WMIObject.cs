using System.Management.Instrumentation;

namespace Obrotro.Diagnostics.Wmi
{
    /// <summary>
    /// Base of every metric the service publishes to WMI.
    /// </summary>
    [InstrumentationClass(InstrumentationType.Abstract)]
    public class Obrotro_WMIObject
    {
        /// <summary>
        /// The id the repository keeps the metric under, e.g. "StackManager" or a session id.
        /// </summary>
        public string ObjectId;
    }
}
