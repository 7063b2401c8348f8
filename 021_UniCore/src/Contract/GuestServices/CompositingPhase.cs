namespace Uni.Core.Contract.GuestServices
{
    /// <summary>
    /// The phases in which layers are composited, in order; a phase includes every earlier one.
    /// </summary>
    public enum CompositingPhase
    {
        Boot = 0,
        ProvisionBoot = 1,
        UserLogon = 2,
        View = 3,
        All = 4,
        MaxValue = int.MaxValue,
    }
}
