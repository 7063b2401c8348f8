namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// Collects the fonts the layers add to the image, for the user's session to load.
    /// </summary>
    public interface IFontService
    {
        void InitializeFontService(int layerCount);

        void AddFontsFromLayer(long layerId, int revisionNumber, long priority);

        void AddToFailedLayerCount();

        void FinishBuildingFontEntryList();

        /// <summary>
        /// The font files of the last finished list.
        /// </summary>
        string[] ExtraFonts { get; }
    }
}
