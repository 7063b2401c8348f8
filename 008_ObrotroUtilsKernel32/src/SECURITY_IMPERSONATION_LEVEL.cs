/*
 * Impersonation levels numbered from zero in declaration order, running from Anonymous through
 * Delegation.
 */
namespace Obrotro.Utils.Kernel32
{
    public enum SECURITY_IMPERSONATION_LEVEL
    {
        SecurityAnonymous,
        SecurityIdentification,
        SecurityImpersonation,
        SecurityDelegation,
    }
}
