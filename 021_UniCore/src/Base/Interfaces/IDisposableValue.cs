using System;

namespace Uni.Core.Base.Interfaces
{
    /// <summary>
    /// A value whose lifetime ends when the holder is disposed.
    /// </summary>
    public interface IDisposableValue<out T> : IDisposable
    {
        T Value { get; }
    }
}
