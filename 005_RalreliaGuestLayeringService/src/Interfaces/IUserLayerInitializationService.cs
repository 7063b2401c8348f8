namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// Fills a new user layer with what it starts with.
    /// </summary>
    public interface IUserLayerInitializationService
    {
        void InitializeLayer(string layerMntPoint, string systemMntPoint);
    }
}
