namespace Obrotro.GroupPolicy.GpfxObjects
{
    /// <summary>IcaMiscellaneaAccessors.ACRLogEvents: whether auto client reconnects are logged.</summary>
    public enum ACRLogEventsEnum
    {
        LOG_EVENTS = 1,
    }
}
