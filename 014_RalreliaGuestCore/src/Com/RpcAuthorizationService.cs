/*
 * Authorization service choices for the blanket; Default has every bit set.
 */
namespace Ralrelia.Guest.Core.Com
{
    public enum RpcAuthorizationService : uint
    {
        None = 0,
        Name = 1,
        Dce = 2,
        Default = uint.MaxValue
    }
}
