namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// One pass over the database of the files moved in a layer.
    /// </summary>
    public interface IMoveFilesDatabase
    {
        /// <summary>
        /// Returns the number of records read.
        /// </summary>
        uint ProcessDatabase(string mountPath, ulong packageId);
    }
}
