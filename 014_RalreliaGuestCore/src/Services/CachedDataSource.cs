/*
 * Keeps loaded data until the timestamp from GetLastModified changes, and derived classes supply
 * both that timestamp and the loading.
 */
using System;
using Ralrelia.Guest.Core.Services.Interfaces;

namespace Ralrelia.Guest.Core.Services
{
    public abstract class CachedDataSource<TData> : IDataSource<TData>
    {
        private readonly object _mutex = new object();
        private IComparable _lastUpdated;
        private TData _data;

        protected internal abstract IComparable GetLastModified();

        protected internal abstract TData LoadData();

        public TData GetData()
        {
            lock (_mutex)
            {
                var lastModified = LastModified;
                // A null stamp means nothing has been loaded yet. Any difference in the stamp,
                // earlier or later, triggers a reload, and the lock keeps concurrent callers from
                // loading at the same time.
                if (_lastUpdated == null || _lastUpdated.CompareTo(lastModified) != 0)
                {
                    _lastUpdated = lastModified;
                    _data = LoadData();
                }
                return _data;
            }
        }

        public IComparable LastModified
        {
            get { return GetLastModified(); }
        }
    }
}
