using System.Collections.Generic;
using Obrotro.Portica.Base;
using Xunit;

namespace Obrotro.Portica.Base.Tests
{
    public class NPServerConnectionTests
    {
        /// <summary>
        /// Starts connected and records each read it would issue instead of issuing it, so the test
        /// sees exactly which reads were started.
        /// </summary>
        class Connection : NPServerConnection
        {
            public readonly List<IOContext> Started = new List<IOContext>();
            public Connection() => SetState(StateConnected);
            public override NPServerConnection Clone(NPServer npServer) => new Connection();
            protected override void ReadIODataRaw(IOContext ioContext) => Started.Add(ioContext);
        }

        [Fact]
        public void QueuedReadsStartOneAtATimeAsEachCompletes()
        {
            var connection = new Connection();
            IOContext first = new IOContext(IOType.IORead, 0), second = new IOContext(IOType.IORead, 0), third = new IOContext(IOType.IORead, 0);

            connection.ReadIOData(first);
            connection.ReadIOData(second);
            // Second is queued behind the outstanding first and starts only when first completes;
            // third then waits behind second.
            connection.OnReadIO(first);
            connection.ReadIOData(third);

            Assert.Equal(new[] { first, second }, connection.Started);
        }
    }
}
