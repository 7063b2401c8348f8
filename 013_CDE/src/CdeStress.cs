/*
 * Declares an empty trace module type and a static class holding one shared Trace, which the
 * static constructor builds from that module's type before first use.
 */
using Obrotro.Diagnostics;
using System.ComponentModel;

namespace CDE
{
    [Obrotro.Diagnostics.TracingModuleAttribute("ICA_CDE_StressEvents", "BD767837-DAED-400C-82A2-386D0F24F3AB")]
    [RunInstaller(true)]
    public class CdeStressTraceModule : Obrotro.Diagnostics.TraceModule
    {
    }
    
    public static class CdeStress
    {
        static CdeStress()
        {
            Cdf = new Trace(typeof(CdeStressTraceModule));
        }

        public static Trace Cdf;
    }
}
