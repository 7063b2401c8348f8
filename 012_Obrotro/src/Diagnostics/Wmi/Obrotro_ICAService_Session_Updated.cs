using System.Management.Instrumentation;

namespace Obrotro.Diagnostics.Wmi
{
    /// <summary>
    /// Event raised when a session's metric is created, modified or deleted; UpdateType holds an
    /// ICAServiceUpdateType value.
    /// </summary>
    [InstrumentationClass(InstrumentationType.Event)]
    public class Obrotro_ICAService_Session_Updated
    {
        public int SessionId;
        public int UpdateType;
    }
}
