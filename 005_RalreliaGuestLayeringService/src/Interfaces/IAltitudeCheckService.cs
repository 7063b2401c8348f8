namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// Checks that the filter drivers of other products sit at altitudes the layering works with.
    /// </summary>
    public interface IAltitudeCheckService
    {
        void VerifyAltitude();
    }
}
