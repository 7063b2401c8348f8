using System.Collections.Concurrent;
using System.Threading;
using Obrotro.Portica.Base;
using Xunit;

namespace Obrotro.Portica.Base.Tests
{
    public class IOCompletionPortTests
    {
        class Recorder : IOWorkItem
        {
            public readonly ConcurrentQueue<int> Threads = new ConcurrentQueue<int>();
            /// <summary>
            /// Eight signals are needed, one for each item posted below.
            /// </summary>
            public readonly CountdownEvent Done = new CountdownEvent(8);
            public void Execute(IOContext ioContext)
            {
                Threads.Enqueue(Thread.CurrentThread.ManagedThreadId);
                Done.Signal();
            }
        }

        [Fact]
        public void QueuedWorkRunsOnThePortsThreadsUntilItStops()
        {
            // The port runs two worker threads.
            var port = new IOCompletionPort(2);
            var item = new Recorder();
            long key = port.AssociateDevice(item);
            // Keys are counted from CompletionKeyCounterInit.
            Assert.True(key >= IOCompletionPort.CompletionKeyCounterInit);
            port.Start();
            for (int i = 0; i < 8; i++)
            {
                port.PostUserIO(new IOContext(IOType.IOUser, key), key);
            }
            Assert.True(item.Done.Wait(10000));
            // The work never runs on the posting thread.
            Assert.DoesNotContain(Thread.CurrentThread.ManagedThreadId, item.Threads);

            port.DisassociateDevice(key);
            port.Stop();
            Assert.True(port.IsStopRequested);
        }

        [Fact]
        public void StopEndsMoreWorkersThanOneWaitCanHold()
        {
            // 65 is one past the 64 handles a single WaitHandle wait accepts; Stop returning shows
            // every worker was ended.
            var port = new IOCompletionPort(65);
            port.Start();
            port.Stop();
            Assert.True(port.IsStopRequested);
        }
    }
}
