namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    /// <summary>
    /// VDS_TRANSITION_STATE.
    /// </summary>
    public enum TransitionState
    {
        Unknown = 0,
        Stable = 1,
        Extending = 2,
        Shrinking = 3,
        Reconfiguring = 4,
        Restriping = 8
    }
}
