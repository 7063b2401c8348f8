using Uni.Core.Contract.GuestServices;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// Reads the file that lists the Windows services of a layer.
    /// </summary>
    public interface ILayerServiceFileReader
    {
        LayerWinServices ReadLayerServiceFile(string rootPath, long id);
    }
}
