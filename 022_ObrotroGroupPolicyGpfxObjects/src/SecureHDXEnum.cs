namespace Obrotro.GroupPolicy.GpfxObjects
{
    /// <summary>
    /// IcaMiscellaneaAccessors.SecureHDX, numbered as the ForceSecureHDX registry value that
    /// overrides it: disabled, enabled, direct connections only.
    /// </summary>
    public enum SecureHDXEnum
    {
        SECURE_HDX_DISABLED = 0,
        SECURE_HDX_ALLOWED = 1,
        SECURE_HDX_REQUIRED = 2,
    }
}
