using System;

namespace Uni.Core.Base.Interfaces
{
    /// <summary>
    /// Disposing a transaction that was not committed rolls it back.
    /// </summary>
    public interface ITransaction : IDisposable
    {
        void Commit();
    }

    public interface ITransaction<out T> : ITransaction
    {
        T Value { get; }
    }
}
