/*
 * Pairs a value with a rollback action that Dispose runs unless Commit was called first, so work
 * inside a using block is undone if it exits before committing.
 */
using System;

namespace Ralrelia.Guest.Core
{
    public static class TenativeActionExtensions
    {
        public static TenativeAction<T> RollBackWith<T>(this T allocation, Action<T> rollback)
        {
            return new TenativeAction<T>(allocation, rollback);
        }
    }

    public class TenativeAction<T> : IDisposable
    {
        private readonly Action<T> _release;
        private bool _shouldRollback = true;

        public TenativeAction(T allocation, Action<T> release)
        {
            _release = release;
            Value = allocation;
        }

        public T Value { get; }

        public T Commit()
        {
            _shouldRollback = false;
            return Value;
        }

        /// <summary>
        /// The rollback runs at most once, because the flag is cleared and a second Dispose does
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            if (_shouldRollback)
            {
                _release(Value);
                _shouldRollback = false;
            }
        }
    }
}
