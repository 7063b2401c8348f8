using System;
using System.Threading;
using Uni.Core.Base.Interfaces;

namespace Uni.Core.Base
{
    /// <summary>
    /// Runs the enter action now and the exit action when disposed.
    /// </summary>
    public class ScopedAction : IDisposable
    {
        private Action _exit;

        public ScopedAction(Action enter, Action exit)
        {
            enter?.Invoke();
            _exit = exit;
        }

        public static ScopedAction<T> Create<T>(T value, Action<T> release)
        {
            return new ScopedAction<T>(value, release);
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref _exit, null)?.Invoke();
        }
    }

    /// <summary>
    /// Holds a value and hands it to the release action once, when disposed.
    /// </summary>
    public class ScopedAction<T> : IDisposableValue<T>
    {
        private Action<T> _release;

        public ScopedAction(T value, Action<T> release)
        {
            Value = value;
            _release = release;
        }

        public T Value { get; }

        public void Dispose()
        {
            Interlocked.Exchange(ref _release, null)?.Invoke(Value);
        }
    }

    public static class ScopedActionExtensions
    {
        public static IDisposableValue<T> Create<T>(this T value, Action<T> release)
        {
            return ScopedAction.Create(value, release);
        }
    }
}
