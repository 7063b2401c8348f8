namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    /// <summary>
    /// VDS_TRANSITION_STATE.
    /// </summary>
    public enum TransitionState
    {
    }
}
