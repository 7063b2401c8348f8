namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// The size of a new user layer and the sizes allowed.
    /// </summary>
    public interface IUserLayerSizeService
    {
        bool IsProposedUserLayerSizeValid(ulong proposedSize);

        ulong GetNewUserLayerSizeInBytes(string uepDirectory, IWindowsId uId, bool directoryJustCreated);
    }
}
