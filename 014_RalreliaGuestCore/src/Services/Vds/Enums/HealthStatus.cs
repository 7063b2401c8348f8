namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    /// <summary>
    /// VDS_HEALTH.
    /// </summary>
    public enum HealthStatus
    {
    }
}
