/*
 * Impersonation levels for the blanket; this enum is int-based, unlike its uint siblings.
 */
namespace Ralrelia.Guest.Core.Com
{
    public enum RpcImpersonationLevel
    {
        Default = 0,
        Anonymous = 1,
        Identify = 2,
        Impersonate = 3,
        Delegate = 4
    }
}
