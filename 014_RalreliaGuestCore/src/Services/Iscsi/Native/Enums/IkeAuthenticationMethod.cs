/*
 * IKE authentication methods; only the pre-shared key, value 1, is declared.
 */
namespace Ralrelia.Guest.Core.Services.Iscsi.Native.Enums
{
    internal enum IkeAuthenticationMethod
    {
        PreSharedKey = 1
    }
}
