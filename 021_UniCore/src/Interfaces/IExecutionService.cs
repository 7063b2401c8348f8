using System;
using System.Threading;
using System.Threading.Tasks;

namespace Uni.Core.Interfaces
{
    /// <summary>
    /// Runs an action again and again: every interval, while it throws an exception the While
    /// condition accepts, until its result meets the Until condition, for at most the For time
    /// (then TimeoutException), or until canceled.
    /// </summary>
    public interface IExecutionService
    {
        IRepetition<T, T> Repeat<T>(Func<T> action);
        IRepetition<T, Task<T>> Repeat<T>(Func<Task<T>> action);
        IRepetition<object, Task> Repeat(Func<Task> action);
    }

    /// <summary>
    /// A repetition of an action whose results are T, run by Execute as TExecute.
    /// </summary>
    public interface IRepetition<out T, out TExecute>
    {
        IRepetition<T, TExecute> Every(TimeSpan interval);
        IRepetition<T, TExecute> While(Func<Exception, bool> retry);
        IRepetition<T, TExecute> Until(Func<T, bool> done);
        IRepetition<T, TExecute> For(TimeSpan limit);
        IRepetition<T, TExecute> CanceledBy(CancellationToken token);
        TExecute Execute();
    }
}
