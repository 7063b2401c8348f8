using System.Runtime.CompilerServices;
using System.Security;

namespace Ralrelia.Guest.Core.Com
{
    /// <summary>
    /// https://msdn.microsoft.com/en-us/library/cc246485.aspx
    /// </summary>
    public enum RpcAuthenticationService : uint
    {
        /// <summary>
        /// RPC_C_AUTHN_NONE
        /// </summary>
        None = 0,

        /// <summary>
        /// RPC_C_AUTHN_DCE_PRIVATE
        /// </summary>
        DcePrivate = 1,

        /// <summary>
        /// RPC_C_AUTHN_DCE_PUBLIC
        /// </summary>
        DcePublic = 2,

        /// <summary>
        /// RPC_C_AUTHN_DEC_PUBLIC
        /// </summary>
        DecPublic = 4,

        /// <summary>
        /// RPC_C_AUTHN_GSS_NEGOTIATE
        /// </summary>
        GssNegotiate = 9,

        /// <summary>
        /// RPC_C_AUTHN_WINNT
        /// </summary>
        WinNt = 10,

        /// <summary>
        /// RPC_C_AUTHN_GSS_SCHANNEL
        /// </summary>
        GssSChannel = 14,

        /// <summary>
        /// RPC_C_AUTHN_GSS_KERBEROS
        /// </summary>
        GssKerberos = 16,

        /// <summary>
        /// RPC_C_AUTHN_DPA
        /// </summary>
        Dpa = 17,

        /// <summary>
        /// RPC_C_AUTHN_MSN
        /// </summary>
        Msn = 18,

        /// <summary>
        /// RPC_C_AUTHN_DIGEST
        /// </summary>
        Digest = 21,

        /// <summary>
        /// RPC_C_AUTHN_KERNEL
        /// </summary>
        Kernel = 20,

        /// <summary>
        /// RPC_C_AUTHN_NEGO_EXTENDER
        /// </summary>
        NegoExtender = 30,

        /// <summary>
        /// RPC_C_AUTHN_PKU2U
        /// </summary>
        Pku2U = 31,

        /// <summary>
        /// RPC_C_AUTHN_LIVE_SSP
        /// </summary>
        LiveSsp = 32,

        /// <summary>
        /// RPC_C_AUTHN_LIVEXP_SSP
        /// </summary>
        LiveXpSsp = 35,

        /// <summary>
        /// RPC_C_AUTHN_CLOUD_AP
        /// </summary>
        CloudAp = 36,

        /// <summary>
        /// RPC_C_AUTHN_MSONLINE
        /// </summary>
        MsOnline = 82,

        /// <summary>
        /// RPC_C_AUTHN_MQ
        /// </summary>
        Mq = 100,

        /// <summary>
        /// All bits set; the value is -1 in its signed form.
        /// </summary>
        Default = unchecked ((uint) -1),
    }
}
