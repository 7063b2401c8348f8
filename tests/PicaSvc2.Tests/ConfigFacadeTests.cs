using Obrotro.Portica;
using Obrotro.Portica.Base;
using Obrotro.Portica.Configuration;
using Xunit;

namespace PicaSvc2.Tests
{
    public class ConfigFacadeTests
    {
        class ConfigClientPipe : ConfigServerConn
        {
            public Message Written;
            public ConfigClientPipe() : base(new CommunicationChannelsFacade()) { }
            public override void WriteMessage(Message message) { Written = message; }
        }

        [Fact]
        public void GetRequestReadFromThePipeIsAnsweredWithTheConfiguredValue()
        {
            // The pipe answers from the singleton manager, so that manager is initialized first.
            Assert.True(Singleton<ConfigurationManager>.Instance.Initialize());
            Message.RegisterMessageType(MessageTypes.PICA_MSG_POLICY_GET_NUMBER_REQ, new MsgConfigGetReq<NumberValueReq>());
            try
            {
                var pipe = new ConfigClientPipe();
                // A number request as the in-session client writes it: type, flags, linked id, name.
                var request = new IOData();
                request.Append(Message.MessageTypeConfigGetNumberValueReq);
                request.Append(0);
                // Linked id 31, which the answer must echo.
                request.Append(31);
                request.Append(ConfigSystem.CgpTimeout);
                PipeRead.Deliver(pipe, new Message(request));

                var answer = Assert.IsType<MsgConfigGetRsp<NumberValueRsp, int>>(pipe.Written);
                Assert.Equal(31, answer.LinkedId);
                Assert.Equal(0, answer.ErrorCode);
                // 180 is the default CgpTimeout from the embedded defaults.
                Assert.Equal(180, answer.Value);
            }
            finally
            {
                Message.UnregisterMessageType(MessageTypes.PICA_MSG_POLICY_GET_NUMBER_REQ);
            }
        }
    }
}
