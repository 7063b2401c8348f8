using System.Text;
using Uni.Core.Base;
using Uni.Core.Base.Interfaces;
using Ralrelia.Guest.Core.Services.Iscsi.Native;
using Ralrelia.Guest.Core.Services.Iscsi.Native.Enums;
using Ralrelia.Guest.Core.Services.Iscsi.Native.Structs;

namespace Ralrelia.Guest.Core.Services.Iscsi
{
    /// <summary>
    /// Logs this initiator in to iSCSI targets through the Microsoft iSCSI initiator.
    /// </summary>
    internal class IscsiService : IIscsiService
    {
        /// <summary>
        /// ISCSI_ANY_INITIATOR_PORT: let the initiator choose the port.
        /// </summary>
        private const uint AnyInitiatorPort = uint.MaxValue;

        private readonly IIscsiNativeMethods _nativeMethods;
        private readonly IIscsiTargetFactory _targetFactory;

        public IscsiService(IIscsiNativeMethods nativeMethods, IIscsiTargetFactory targetFactory)
        {
            _nativeMethods = nativeMethods;
            _targetFactory = targetFactory;
        }

        public IDisposableValue<IIscsiTarget> Connect(string targetName, string address, ushort port, AuthType authType = AuthType.None, string username = null, string password = null)
        {
            var options = new LoginOptions
            {
                InformationSpecified = LogonOptionFields.AuthType,
                AuthType = authType
            };
            // Credentials are sent only when a username is given, so a password passed without a
            // username is ignored.
            if (username != null)
            {
                options.InformationSpecified |= LogonOptionFields.Username | LogonOptionFields.Password;
                options.Username = username;
                // The lengths are byte counts in Encoding.Default, the system ANSI code page, not
                // character counts.
                options.UsernameLength = Encoding.Default.GetByteCount(username);
                options.Password = password;
                options.PasswordLength = password == null ? 0 : Encoding.Default.GetByteCount(password);
            }

            var portal = new TargetPortal {SymbolicName = string.Empty, Address = address, Socket = port};
            _nativeMethods.LoginIScsiTarget(targetName, false, null, AnyInitiatorPort, portal, SecurityFlags.None, null, ref options, 0, null, false,
                out var sessionId, out _);

            // The session is logged out again when the target is given back, even if the target
            // could not be read.
            var session = ScopedAction.Create(sessionId, s => _nativeMethods.LogoutIScsiTarget(ref s));
            try
            {
                var target = _targetFactory.Create(targetName, sessionId);
                // The target is released before its session is logged out, since it was created on
                // that session.
                return ScopedAction.Create(target, t =>
                {
                    _targetFactory.Release(t);
                    session.Dispose();
                });
            }
            catch
            {
                session.Dispose();
                throw;
            }
        }

        public void SetInitiatorName(string name)
        {
            _nativeMethods.SetIScsiInitiatorNodeName(name);
        }

        public void SetSharedSecret(string secret)
        {
            // Encoding.ASCII turns each character outside ASCII into '?', so such a secret does
            // not reach the initiator as typed.
            var bytes = Encoding.ASCII.GetBytes(secret);
            _nativeMethods.SetIScsiInitiatorCHAPSharedSecret((uint)bytes.Length, bytes);
        }
    }
}
