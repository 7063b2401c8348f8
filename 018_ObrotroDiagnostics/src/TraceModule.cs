using System.Configuration.Install;

namespace Obrotro.Diagnostics
{
    /// <summary>
    /// Base of a component's CDF trace module: the class that carries its TracingModule attribute
    /// and is handed to Trace.
    /// </summary>
    public class TraceModule : Installer
    {
    }
}
