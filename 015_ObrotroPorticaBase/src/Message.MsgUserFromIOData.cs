namespace Obrotro.Portica.Base
{
    /// <summary>
    /// The user message type is MessageTypeUser0 plus the value of T.
    /// </summary>
    public partial class MsgUser<T> : MsgData where T : IIntValue
    {
        public MsgUser(IOData ioData) : base(MessageTypeUser0 + default(T).Value, ioData) {}
    }
}
