using System;
using Uni.Core.Base.Interfaces;

namespace Uni.Core.Base
{
    /// <summary>
    /// A transaction whose commit and rollback are delegates; disposing it uncommitted rolls back.
    /// </summary>
    public class DelegatedTransaction : ITransaction
    {
        private readonly Action _commit;
        private readonly Action _rollback;
        /// <summary>
        /// Set by Commit or by the first Dispose, so rollback runs at most once and never after a
        /// commit.
        /// </summary>
        private bool _done;

        public DelegatedTransaction(string name, Action commit, Action rollback)
        {
            Name = name;
            _commit = commit;
            _rollback = rollback;
        }

        public string Name { get; }

        /// <summary>
        /// The wrapper's Commit and Dispose go to the inner transaction.
        /// </summary>
        public static ITransaction<T> Create<T>(T value, ITransaction inner)
        {
            return new ValueTransaction<T>(value, inner);
        }

        public void Commit()
        {
            // If commit throws, _done stays false and Dispose still rolls back.
            _commit?.Invoke();
            _done = true;
        }

        public void Dispose()
        {
            if (_done)
            {
                return;
            }
            _done = true;
            _rollback?.Invoke();
        }

        public override string ToString() => Name;

        private class ValueTransaction<T> : ITransaction<T>
        {
            private readonly ITransaction _inner;

            public ValueTransaction(T value, ITransaction inner)
            {
                Value = value;
                _inner = inner;
            }

            public T Value { get; }

            public void Commit() => _inner.Commit();

            public void Dispose() => _inner.Dispose();
        }
    }
}
