/*
 * Authentication levels used by the blanket methods, running from Default through PktPrivacy.
 */
namespace Ralrelia.Guest.Core.Com
{
    public enum RpcAuthenticationLevel : uint
    {
        Default = 0,
        None = 1,
        Connect = 2,
        Call = 3,
        Pkt = 4,
        PktIntegrity = 5,
        PktPrivacy = 6
    }
}
