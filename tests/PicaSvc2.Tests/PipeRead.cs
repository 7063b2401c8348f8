using Obrotro.Portica.Base;

namespace PicaSvc2.Tests
{
    // What the IO completion port hands a pipe connection once a read completes: the bytes as the
    // client wrote them, still to be rebuilt by type.
    static class PipeRead
    {
        public static void Deliver(NPServerConnection connection, Message sent)
        {
            sent.Serialize();
            connection.OnReadIO(new IOContext(IOType.IORead, 0, new Message(new IOData(sent.IOData.GetArray()))));
        }
    }
}
