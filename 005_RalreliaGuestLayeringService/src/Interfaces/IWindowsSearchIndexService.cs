namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// Keeps the Windows Search index in step with the set of layers a user gets.
    /// </summary>
    public interface IWindowsSearchIndexService
    {
        void InitializeSearchIndexService(int layerCount, uint assignmentHash);

        void AddSearchIndexEntriesFromLayer(long layerId, int revisionNumber, long priority);

        /// <summary>
        /// Called with the user layer's volume once it is attached.
        /// </summary>
        void Prepare(string volumePath, IWindowsId user);

        void AddToFailedLayerCount();

        void FinishBuildingSearchEntryList();
    }
}
