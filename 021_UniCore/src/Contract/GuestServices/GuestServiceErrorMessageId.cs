namespace Uni.Core.Contract.GuestServices
{
    /// <summary>
    /// Messages of the guest's disk services; each names an entry of ErrorMessages.
    /// </summary>
    public enum GuestServiceErrorMessageId
    {
        NoLayerVolume,
        MultipleLayerVolumes,
        InvalidLayerVolume,
    }
}
