using System;
using System.Threading;
using System.Threading.Tasks;
using Uni.Core.Interfaces;

namespace Uni.Core.Services
{
    public interface ICoreHelperService
    {
        void ThreadSleep(TimeSpan time);
    }

    public class CoreHelperService : ICoreHelperService
    {
        /// <summary>
        /// Blocks the calling thread; a negative span other than -1 ms makes Thread.Sleep throw.
        /// </summary>
        public void ThreadSleep(TimeSpan time) => Thread.Sleep(time);
    }

    /// <summary>
    /// Task.Factory behind ITaskFactory.
    /// </summary>
    public class TaskFactoryService : ITaskFactory
    {
        /// <summary>
        /// Task.Factory schedules on TaskScheduler.Current, so a call from inside a task on a
        /// custom scheduler runs there.
        /// </summary>
        public Task StartNew(Action action) => Task.Factory.StartNew(action);

        public Task<T> StartNew<T>(Func<T> function) => Task.Factory.StartNew(function);
    }
}
