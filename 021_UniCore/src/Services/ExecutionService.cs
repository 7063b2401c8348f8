using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Uni.Core.Interfaces;

namespace Uni.Core.Services
{
    public class ExecutionService : IExecutionService
    {
        /// <summary>
        /// The wait between attempts unless Every sets another.
        /// </summary>
        private static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(1);

        public IRepetition<T, T> Repeat<T>(Func<T> action)
        {
            // action runs inline before Task.FromResult, so every attempt runs on the caller's
            // thread. GetResult rethrows the original exception, not an AggregateException.
            return new Repetition<T, T>(r => r.Run(() => Task.FromResult(action())).GetAwaiter().GetResult());
        }

        public IRepetition<T, Task<T>> Repeat<T>(Func<Task<T>> action)
        {
            return new Repetition<T, Task<T>>(r => r.Run(action));
        }

        public IRepetition<object, Task> Repeat(Func<Task> action)
        {
            // The result is always null, so Until sees null; with the default Until, the first
            // attempt that does not throw ends the run.
            return new Repetition<object, Task>(r => r.Run(async () =>
            {
                await action();
                return (object)null;
            }));
        }

        private class Repetition<T, TExecute> : IRepetition<T, TExecute>
        {
            private readonly Func<Repetition<T, TExecute>, TExecute> _execute;
            private TimeSpan _interval = DefaultInterval;
            /// <summary>
            /// By default no exception is retried and the first result is accepted.
            /// </summary>
            private Func<Exception, bool> _retry = e => false;
            private Func<T, bool> _done = r => true;
            private TimeSpan? _limit;
            private CancellationToken _token;

            public Repetition(Func<Repetition<T, TExecute>, TExecute> execute)
            {
                _execute = execute;
            }

            public IRepetition<T, TExecute> Every(TimeSpan interval)
            {
                _interval = interval;
                return this;
            }

            public IRepetition<T, TExecute> While(Func<Exception, bool> retry)
            {
                _retry = retry;
                return this;
            }

            public IRepetition<T, TExecute> Until(Func<T, bool> done)
            {
                _done = done;
                return this;
            }

            public IRepetition<T, TExecute> For(TimeSpan limit)
            {
                _limit = limit;
                return this;
            }

            public IRepetition<T, TExecute> CanceledBy(CancellationToken token)
            {
                _token = token;
                return this;
            }

            public TExecute Execute() => _execute(this);

            /// <summary>
            /// Runs the attempts; an exception the While condition refuses ends them at once.
            /// </summary>
            internal async Task<T> Run(Func<Task<T>> attempt)
            {
                var watch = Stopwatch.StartNew();
                while (true)
                {
                    // Checked before every attempt, the first included.
                    _token.ThrowIfCancellationRequested();
                    Exception failure = null;
                    try
                    {
                        var result = await attempt().ConfigureAwait(false);
                        if (_done(result))
                        {
                            return result;
                        }
                    }
                    catch (Exception e) when (!(e is OperationCanceledException && _token.IsCancellationRequested) && _retry(e))
                    {
                        failure = e;
                    }
                    // Gives up when the next wait would pass the limit, e.g. limit 5 s, interval 1
                    // s, 4.2 s elapsed: 5.2 > 5 throws now. The inner exception is the last
                    // retried one, or null when the last attempt returned an unfinished result.
                    if (_limit.HasValue && watch.Elapsed + _interval > _limit.Value)
                    {
                        throw new TimeoutException($"Gave up after {watch.Elapsed}.", failure);
                    }
                    // The wait itself is cancelable and throws TaskCanceledException.
                    await Task.Delay(_interval, _token).ConfigureAwait(false);
                }
            }
        }
    }
}
