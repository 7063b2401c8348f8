using Uni.Core.Base.Interfaces;
using Ralrelia.Guest.Core.Services.Iscsi.Native;
using Ralrelia.Guest.Core.Services.Iscsi.Native.Enums;

namespace Ralrelia.Guest.Core.Services.Iscsi
{
    /// <summary>
    /// The returned target stays connected until the disposable value is disposed.
    /// </summary>
    public interface IIscsiService
    {
        /// <summary>
        /// Connect to an iScsi target on an initiator.
        /// </summary>
        /// <param name="targetName">Target name.</param>
        /// <param name="address">Address; either an IPv4 address or an FQDN.</param>
        /// <param name="port">TCP port. The typical port value is 3260.</param>
        /// <param name="authType">The type of security authentication supported by the initiator.</param>
        /// <param name="username">Optional user name, if authentication is Chap or MutualChap; otherwise, specify null.</param>
        /// <param name="password">Optional password, if authentication is Chap or MutualChap; otherwise, specify null.</param>
        /// <returns>The connected target.</returns>
        IDisposableValue<IIscsiTarget> Connect(
            string targetName,
            string address,
            ushort port,
            AuthType authType = AuthType.None,
            string username = null,
            string password = null);

        /// <summary>
        /// Sets the iSCSI node name of this initiator.
        /// </summary>
        void SetInitiatorName(string name);

        /// <summary>
        /// Sets the CHAP secret used when authenticating.
        /// </summary>
        void SetSharedSecret(string secret);
    }
}
