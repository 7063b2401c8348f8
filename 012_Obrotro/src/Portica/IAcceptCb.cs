using Obrotro.Diagnostics;
using Obrotro.Portica.Configuration;
using Obrotro.Portica.ICA;

namespace Obrotro.Portica 
{
    /// <summary>
    /// Wait connection abort delegate implementation
    /// </summary>
    internal delegate void WaitConnectionAbortDelegate(
        ICA.WSCONFIGW config, ICA.ICA_ENDPOINT endpoint, uint endpointLength);

    /// <summary>
    /// Process accept connection delegate implementation
    /// </summary>
    internal delegate void ProcessAcceptedConnnectionDelegate(
        ICA.WSCONFIGW config, ICA.ICA_ENDPOINT endpoint, uint endpointLength);
}
