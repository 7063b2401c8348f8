/*
 * IKE identity payload kinds; the numbers jump from 3 to 5, so each member must keep its explicit
 * value.
 */
namespace Ralrelia.Guest.Core.Services.Iscsi.Native.Enums
{
    internal enum IkeIdentificationPayloadType
    {
        Ipv4Addr = 1,
        Fqdn = 2,
        UserFqdn = 3,
        Ipv6Addr = 5
    }
}
