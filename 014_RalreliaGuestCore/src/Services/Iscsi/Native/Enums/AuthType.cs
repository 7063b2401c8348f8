/*
 * Authentication kinds for an iSCSI connection; Chap and MutualChap are the ones that take a user
 * name and a password.
 */
namespace Ralrelia.Guest.Core.Services.Iscsi.Native.Enums
{
    public enum AuthType
    {
        None = 0,
        Chap = 1,
        MutualChap = 2
    }
}
