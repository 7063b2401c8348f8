namespace Obrotro.GroupPolicy.GpfxObjects
{
    /// <summary>IcaMiscellaneaAccessors.ACRRequireAuth: whether a reconnecting client authenticates again.</summary>
    public enum ACRRequireAuthEnum
    {
        REQUIRE_AUTHENTICATION = 1,
    }
}
