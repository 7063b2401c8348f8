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
                var facade = new CommunicationChannelsFacade();
                Assert.False(channel.isRegistered(facade));
                PipeRead.Deliver(channel.connect(facade), new MsgClientIdentity(6, "helper"));
                Assert.True(channel.isRegistered(facade));
            }
        }

        class WinlogonHookPipe : WinlogonHookServerConn
        {
            public Message Written;
            public WinlogonHookPipe() : base(new CommunicationChannelsFacade()) { }
            public override void WriteMessage(Message message) { Written = message; }
        }

        [Fact]
        public void WinlogonNotificationIsAcknowledgedAndAMessageOfAnotherTypeIsRefused()
        {
            Message.RegisterMessageType(MessageTypes.PICA_MSG_WINLOGON_NOTIFICATION_REQ, new MsgWinlogonNotificationReq());
            try
            {
                var hook = new WinlogonHookPipe();
                PipeRead.Deliver(hook, new MsgLockWorkstationRsp { LinkedId = 11 });
                Assert.Null(hook.Written);

                PipeRead.Deliver(hook, new MsgWinlogonNotificationReq(WinlogonNotificationType.ShutdownReboot, 6, "S-1-5-21-9") { LinkedId = 12 });
                Assert.Equal(12, Assert.IsType<MsgWinlogonNotificationRsp>(hook.Written).LinkedId);
            }
            finally
            {
                Message.UnregisterMessageType(MessageTypes.PICA_MSG_WINLOGON_NOTIFICATION_REQ);
            }
        }
    }
}
