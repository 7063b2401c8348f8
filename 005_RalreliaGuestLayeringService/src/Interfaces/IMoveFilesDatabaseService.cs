namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// Processes the database of the files moved in a layer.
    /// </summary>
    public interface IMoveFilesDatabaseService
    {
        void ProcessMoveFilesDatabase(string mountPath, ulong packageId);
    }
}
