using System;
using System.Threading;

namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Holds one item guarded by a private lock; GetLockedItem gives access only while the lock is
    /// held.
    /// </summary>
    public class LockedContainer<T>
    {
        public LockedContainer()
            : this( default( T ) )
        {
        }

        public LockedContainer( T item )
        {
            _item = item;
        }

        public void SetItem( T item )
        {
            lock ( _lock )
            {
                _item = item;
            }
        }

        public LockedItem<T> GetLockedItem()
        {
            // Checked under the lock, so a concurrent SetItem cannot change the item before the
            // LockedItem takes it.
            lock ( _lock )
            {
                if ( _item == null )
                {
                    return null;
                }
                // The caller must dispose the result, from the same thread, to release the lock;
                // SetItem blocks until then.
                return new LockedItem<T>( _item, _lock );
            }
        }

        public bool IsEmpty()
        {
            if ( _item == null )
            {
                return true;
            }
            return false;
        }

        T _item;
        readonly Object _lock = new Object();
    }

    public class LockedItem<T> : IDisposable
    {
        public LockedItem( T item, Object lockObject )
        {
            _item = item;
            _lockObject = lockObject;
            // Monitor is reentrant, so one thread may hold several LockedItems from the same
            // container, and each must be disposed.
            Monitor.Enter( _lockObject );
        }

        ~LockedItem()
        {
            Dispose( false );
        }

        public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize( this );
        }

        protected virtual void Dispose( bool disposing )
        {
            if ( !_alreadyDisposed )
            {
                // Also runs from the finalizer, on the finalizer thread, which never took the lock
                // and cannot release it; only explicit disposal releases it correctly.
                if ( disposing )
                {
                    Monitor.Exit( _lockObject );
                }
                _alreadyDisposed = true;
            }
        }

        public T Item
        {
            get
            {
                return _item;
            }
        }

        T _item;
        Object _lockObject;
        bool _alreadyDisposed;
    }
}
