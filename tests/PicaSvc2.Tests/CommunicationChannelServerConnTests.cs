using System;
using Obrotro.Portica;
using Obrotro.Portica.Base;
using Xunit;

namespace PicaSvc2.Tests
{
    public class CommunicationChannelServerConnTests
    {
        [Fact]
        public void ClientIdentityReadFromEachPipeRegistersTheSessionWithItsFacade()
        {
            // Each pipe kind is paired with the facade query that reports its registration for
            // session 6.
            var channels = new (Func<CommunicationChannelsFacade, NPServerConnection> connect, Func<CommunicationChannelsFacade, bool> isRegistered)[]
            {
                (f => new SSOnCpServerConn(f), f => f.AuthenticatorIsRegistered(6)),
                (f => new SSOnSCardCpServerConn(f), f => f.SCardAuthenticatorIsRegistered(6)),
                (f => new SSOnAADCpServerConn(f), f => f.AADAuthenticatorIsRegistered(6)),
                (f => new SSOnCpFilterServerConn(f), f => f.AuthenticatorFilterIsRegistered(6)),
                (f => new WinlogonHookServerConn(f), f => f.WinlogonHookIsRegistered(6)),
                (f => new UserAgentServerConn(f), f => f.UserAgentIsRegistered(6)),
            };
            foreach (var channel in channels)
            {
                // A fresh facade per channel, so one channel's registration cannot satisfy another
                // channel's check.
                var facade = new CommunicationChannelsFacade();
                Assert.False(channel.isRegistered(facade));
                // The client identity names session 6; reading it registers the pipe with its
                // facade.
                PipeRead.Deliver(channel.connect(facade), new MsgClientIdentity(6, "helper"));
                Assert.True(channel.isRegistered(facade));
            }
        }

        [Fact]
        public void AnEarlierPipeOfTheSessionUnregisteringLeavesTheNewerOneRegistered()
        {
            var facade = new CommunicationChannelsFacade();
            SSOnCpServerConn earlier = new SSOnCpServerConn(facade), newer = new SSOnCpServerConn(facade);
            PipeRead.Deliver(earlier, new MsgClientIdentity(6, "helper"));
            PipeRead.Deliver(newer, new MsgClientIdentity(6, "helper"));

            // The newer pipe took over session 6, so unregistering the earlier one must leave the
            // session registered.
            facade.AuthenticatorUnregister(earlier);

            Assert.True(facade.AuthenticatorIsRegistered(6));
        }

        /// <summary>
        /// Captures the written message instead of sending it over the pipe.
        /// </summary>
        class WinlogonHookPipe : WinlogonHookServerConn
        {
            public Message Written;
            public WinlogonHookPipe() : base(new CommunicationChannelsFacade()) { }
            public override void WriteMessage(Message message) { Written = message; }
        }

        [Fact]
        public void WinlogonNotificationIsAcknowledgedAndAMessageOfAnotherTypeIsRefused()
        {
            // Registered for this test only and removed in finally, so other tests see the
            // registry as it was.
            Message.RegisterMessageType(MessageTypes.PICA_MSG_WINLOGON_NOTIFICATION_REQ, new MsgWinlogonNotificationReq());
            try
            {
                var hook = new WinlogonHookPipe();
                // The hook does not answer a lock-workstation response and writes nothing.
                PipeRead.Deliver(hook, new MsgLockWorkstationRsp { LinkedId = 11 });
                Assert.Null(hook.Written);

                PipeRead.Deliver(hook, new MsgWinlogonNotificationReq(WinlogonNotificationType.ShutdownReboot, 6, "S-1-5-21-9") { LinkedId = 12 });
                // The acknowledgement carries the request's LinkedId, 12.
                Assert.Equal(12, Assert.IsType<MsgWinlogonNotificationRsp>(hook.Written).LinkedId);
            }
            finally
            {
                Message.UnregisterMessageType(MessageTypes.PICA_MSG_WINLOGON_NOTIFICATION_REQ);
            }
        }

        class EuemRelayPipe : EuemRelayServerConn
        {
            public Message Written;
            /// <summary>
            /// The relay registers with the singleton facade. The winlogon hook below has a facade
            /// of its own, so the data can reach the relay only through the singleton.
            /// </summary>
            public EuemRelayPipe() : base(Singleton<CommunicationChannelsFacade>.Instance) { }
            public override void WriteMessage(Message message) { Written = message; }
        }

        [Fact]
        public void EuemDataFromTheWinlogonHookIsRelayedToTheSessionsEuemRelay()
        {
            Message.RegisterMessageType(MessageTypes.PICA_MSG_VC_SEND_EUEM_DATA_REQ, new MsgEuemData());
            try
            {
                var relay = new EuemRelayPipe();
                // Session 8, the same session the EUEM data below names.
                PipeRead.Deliver(relay, new MsgClientIdentity(8, "relay"));
                PipeRead.Deliver(new WinlogonHookServerConn(new CommunicationChannelsFacade()),
                    new MsgEuemData(8, (int)EuemInfoType.CredentialAuthenticationDuration, 1500));

                var record = Assert.IsType<MsgEuemRecordInfo>(relay.Written);
                Assert.Equal((int)EuemInfoType.CredentialAuthenticationDuration, record.InfoType);
                // The numeric value 1500 is relayed as text.
                Assert.Equal("1500", record.Info);
            }
            finally
            {
                Message.UnregisterMessageType(MessageTypes.PICA_MSG_VC_SEND_EUEM_DATA_REQ);
            }
        }
    }
}
