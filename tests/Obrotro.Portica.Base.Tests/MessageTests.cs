using System;
using Obrotro.Portica.Base;
using Xunit;

namespace Obrotro.Portica.Base.Tests
{
    public class MessageTests
    {
        // What a connection does with a received buffer: a plain Message around it, rebuilt by type.
        static Message Receive(Message sent)
        {
            sent.Serialize();
            return Message.Deserialize(new Message(new IOData(sent.IOData.GetArray())));
        }

        [Fact]
        public void ARegisteredMessageIsReadBackFieldForField()
        {
            // The registry is static, so the type is removed in finally to leave other tests
            // unaffected.
            Message.RegisterMessageType(Message.MessageTypeWinlogonNotificationReq, new MsgWinlogonNotificationReq());
            try
            {
                var winlogon = new MsgWinlogonNotificationReq(WinlogonNotificationType.ShutdownReboot, 3, "S-1-5-21-7") { LinkedId = 42 };
                var w = Assert.IsType<MsgWinlogonNotificationReq>(Receive(winlogon));
                Assert.Equal(MessageId.WinlogonNotificationReq, w.MessageType);
                Assert.Equal(42, w.LinkedId);
                Assert.Equal(WinlogonNotificationType.ShutdownReboot, w.NotificationType);
                Assert.Equal(3, w.SessionId);
                Assert.Equal("S-1-5-21-7", w.UserSid);
            }
            finally
            {
                Message.UnregisterMessageType(Message.MessageTypeWinlogonNotificationReq);
            }
        }

        [Fact]
        public void ConfigGetResponsesCarryTheErrorCodeAndATypedValue()
        {
            var rsp = new MsgConfigGetRsp<ValueSizeRsp, int>(unchecked((int)0x80070002), -1) { LinkedId = 77 };
            rsp.Serialize();
            // The fields are read back in the order they are written. Each Extract sets size,
            // which moves offset to the next field.
            int offset = 0, size = 0, type = 0, flags = 0, linkedId = 0, error = 0, value = 0;
            rsp.IOData.Extract(offset, ref type, ref size); offset += size;
            rsp.IOData.Extract(offset, ref flags, ref size); offset += size;
            rsp.IOData.Extract(offset, ref linkedId, ref size); offset += size;
            rsp.IOData.Extract(offset, ref error, ref size); offset += size;
            rsp.IOData.Extract(offset, ref value, ref size); offset += size;
            Assert.Equal(new[] { Message.MessageTypeConfigGetValueSizeRsp, 0, 77, unchecked((int)0x80070002), -1 },
                new[] { type, flags, linkedId, error, value });
            // The five fields make up the whole buffer.
            Assert.Equal(offset, rsp.IOData.Size);

            var text = new MsgConfigGetRsp<StringValueRsp, string>(0, "on");
            text.Serialize();
            string read = null;
            // Offset 16 skips the type, flags, linked id and error, four ints of 4 bytes each, to
            // reach the string value.
            text.IOData.Extract(16, ref read, ref size);
            Assert.Equal(Message.MessageTypeConfigGetStringValueRsp, text.MessageType);
            Assert.Equal("on", read);

            // A bool value cannot be serialized and throws InvalidCastException.
            Assert.Throws<InvalidCastException>(() => new MsgConfigGetRsp<BoolValueRsp, bool>(0, true).Serialize());
        }

        [Fact]
        public void AMessageOfAnUnregisteredTypeIsNotRebuilt()
        {
            // 0x7FFF is a type that no test registers.
            var data = new MsgData(0x7FFF, new byte[] { 1, 2 });
            data.Serialize();
            var received = new Message(data.IOData);
            var result = Message.Deserialize(received);
            Assert.Equal(typeof(Message), result.GetType());
            // An unregistered type comes back as the same plain Message over the same buffer.
            Assert.Same(data.IOData, result.IOData);
            Assert.False(Message.ContainsMessageType(0x7FFF));

            // An empty buffer is also returned as a plain Message without throwing.
            Assert.Equal(typeof(Message), Message.Deserialize(new Message(new IOData())).GetType());
        }
    }
}
