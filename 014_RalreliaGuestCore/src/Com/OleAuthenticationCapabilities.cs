/*
 * Bit flags for the capabilities argument of the COM security blanket. Each member except None is
 * a distinct power of two, and they can be combined with bitwise OR.
 */
using System;

namespace Ralrelia.Guest.Core.Com
{
    /// <summary>
    /// https://msdn.microsoft.com/en-us/library/cc246488.aspx
    /// </summary>
    [Flags]
    public enum OleAuthenticationCapabilities : uint
    {
        None = 0,
        MutualAuth = 1,
        Reserved1 = 16384,
        DisableAaa = 4096,
        AutoImpersonate = 1024,
        DynamicCloaking = 64,
        StaticCloaking = 32,
        MakeFullSic = 256,
        RequireFullSic = 512,
        SecureRefs = 2,
        AccessControl = 4,
        Appid = 8,
        Dynamic = 16,
        NoCustomMarshal = 8192,
        Default = 2048,
        AnyAuthority = 128
    }
}
