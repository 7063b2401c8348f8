using System.Management.Instrumentation;

namespace Obrotro.Diagnostics.Wmi
{
    /// <summary>
    /// One session's state machine: its state, user and session key.
    /// </summary>
    [InstrumentationClass(InstrumentationType.Instance)]
    public class Obrotro_ICAService_Session : Obrotro_WMIObject
    {
        public int SessionId;
        public string StateName;
        public int State;
        public string UserName;
        public string DomainName;
        public string SessionKey;
    }
}
