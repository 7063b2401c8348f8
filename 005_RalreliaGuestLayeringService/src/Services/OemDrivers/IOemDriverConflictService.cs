namespace Ralrelia.Guest.LayeringService.Services.OemDrivers
{
    /// <summary>
    /// Settles the OEM driver files of a user layer against those of the image.
    /// </summary>
    public interface IOemDriverConflictService
    {
        void ProcessUserLayerOemFiles(string volumePath);
    }
}
