using System;
using Uni.Core.Base.Interfaces;

namespace Uni.Core.Lifecycle
{
    /// <summary>
    /// Holds what a factory created and hands it back to the factory when disposed.
    /// </summary>
    public class ResultHolder<TFactory, T> : IDisposableValue<T> where TFactory : IRelease
    {
        private TFactory _factory;

        public ResultHolder(TFactory factory, T value)
        {
            _factory = factory;
            Value = value;
        }

        public T Value { get; }

        public void Dispose()
        {
            var factory = _factory;
            _factory = default(TFactory);
            if (factory != null)
            {
                factory.Release(Value);
            }
        }
    }

    /// <summary>
    /// The base of holders that own one object of a factory; disposing releases it, then raises
    /// Disposed.
    /// </summary>
    public abstract class ReleaseScopedObjectHolder<TFactory, T> : IDisposable where TFactory : IRelease
    {
        private TFactory _factory;

        protected ReleaseScopedObjectHolder(TFactory factory, T scopedObject)
        {
            _factory = factory;
            ScopedObject = scopedObject;
        }

        public event EventHandler Disposed;

        protected T ScopedObject { get; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            var factory = _factory;
            _factory = default(TFactory);
            if (factory == null)
            {
                return;
            }
            factory.Release(ScopedObject);
            Disposed?.Invoke(this, EventArgs.Empty);
        }
    }

    public static class ReleaseExtensions
    {
        /// <summary>
        /// Creates through the factory; disposing the result releases it to the factory.
        /// </summary>
        public static ResultHolder<TFactory, T> ScopeResultOf<TFactory, T>(this TFactory factory, Func<TFactory, T> create) where TFactory : IRelease
        {
            return new ResultHolder<TFactory, T>(factory, create(factory));
        }
    }
}
