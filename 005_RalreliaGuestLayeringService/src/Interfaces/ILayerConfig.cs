using System.Threading.Tasks;
using Ralrelia.Guest.LayeringService.Services.Assignments.Layers;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// One attached layer and its configuration in the filter driver.
    /// </summary>
    public interface ILayerConfig
    {
        ElasticLayer Layer { get; }

        string LastPath { get; }

        Task AttachTask { get; }

        bool IsConfigurationComplete { get; }

        void GrantAccessTo(string sid);
    }
}
