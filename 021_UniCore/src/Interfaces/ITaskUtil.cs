using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Uni.Core.Interfaces
{
    /// <summary>
    /// The static members of Task, behind an interface.
    /// </summary>
    public interface ITaskUtil
    {
        Task<T> FromResult<T>(T result);
        Task Run(Action action);
        Task Run(Func<Task> action);
        void WaitAll(params Task[] tasks);
        Task WhenAll(IEnumerable<Task> tasks);
        Task<Task> WhenAny(IEnumerable<Task> tasks);
        Task Delay(TimeSpan delay, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Task.Factory, behind an interface.
    /// </summary>
    public interface ITaskFactory
    {
        Task StartNew(Action action);
        Task<T> StartNew<T>(Func<T> function);
    }
}
