using System.Management.Instrumentation;

namespace Obrotro.Diagnostics.Wmi
{
    /// <summary>
    /// The ICA stack's state and listen substate, as their enum values.
    /// </summary>
    [InstrumentationClass(InstrumentationType.Instance)]
    public class Obrotro_ICAService : Obrotro_WMIObject
    {
        public int StackState;
        public int ListenSubState;
    }
}
