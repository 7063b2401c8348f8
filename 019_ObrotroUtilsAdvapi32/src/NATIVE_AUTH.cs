namespace Obrotro.Utils.Advapi32
{
    /// <summary>
    /// Logon type and provider values for Advapi32.LogonUser.
    /// </summary>
    public enum NATIVE_AUTH
    {
        LOGON32_PROVIDER_DEFAULT = 0,
        LOGON32_LOGON_INTERACTIVE = 2
    }
}
