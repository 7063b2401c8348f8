using Obrotro.Portica;
using Obrotro.Portica.Base;
using Xunit;

namespace PicaSvc2.Tests
{
    public class SessionAgentFacadeTests
    {
        [Fact]
        public void LockWorkstationResponseFromTheAgentWakesTheWaitingRequest()
        {
            Message.RegisterMessageType(MessageTypes.PICA_MSG_LOCK_WORKSTATION_RSP, new MsgLockWorkstationRsp());
            // Registers the pending request whose LinkedId the response must carry; it is left
            // again in finally.
            var waiting = Singleton<SendReceiveManager>.Instance.EnterSendReceiveContext(new MsgLockWorkstationReq(true));
            try
            {
                var agent = new SessionAgentServerConn(new CommunicationChannelsFacade());
                PipeRead.Deliver(agent, new MsgLockWorkstationRsp { LinkedId = waiting.LinkedId });

                // WaitOne(0) does not block, so the response must already have woken the waiter
                // while Deliver ran.
                Assert.True(waiting.Synchronizer.WaitOne(0));
                Assert.IsType<MsgLockWorkstationRsp>(waiting.MessageToReceive);
            }
            finally
            {
                Singleton<SendReceiveManager>.Instance.LeaveSendReceiveContext(waiting);
                Message.UnregisterMessageType(MessageTypes.PICA_MSG_LOCK_WORKSTATION_RSP);
            }
        }
    }
}
