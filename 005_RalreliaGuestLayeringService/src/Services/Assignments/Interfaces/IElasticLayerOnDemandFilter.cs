using System;
using System.Collections.Generic;
using Ralrelia.Guest.LayeringService.Services.Assignments.Layers;

namespace Ralrelia.Guest.LayeringService.Services.Assignments.Interfaces
{
    /// <summary>
    /// Lets the on-demand layers with the given ids through the assignment filters until the
    /// returned handle is disposed.
    /// </summary>
    public interface IElasticLayerOnDemandFilter
    {
        IDisposable Activate(IEnumerable<ElasticLayerId> ids);
    }
}
