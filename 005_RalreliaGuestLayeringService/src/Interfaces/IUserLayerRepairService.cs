namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// Repairs a user layer by the rules of the application layers.
    /// </summary>
    public interface IUserLayerRepairService
    {
        bool RepairUserLayer(string volumePath, IRequestContext context);
    }
}
