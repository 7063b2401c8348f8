/*
 * Caches one value built from several sources; it reloads when their combined timestamp changes
 * and hands all their data to Translate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralrelia.Guest.Core.Services.Interfaces;

namespace Ralrelia.Guest.Core.Services
{
    public abstract class CombinedDataSource<TData, TSourceData> : CachedDataSource<TData>
    {
        private readonly IDataSource<TSourceData>[] _sources;

        protected CombinedDataSource(IDataSource<TSourceData>[] sources)
        {
            _sources = sources;
        }

        protected internal override IComparable GetLastModified()
        {
            // Picks the latest source stamp. If any stamp is null the result is null, so the cache
            // reloads on every call. An empty source array makes Aggregate throw
            // InvalidOperationException.
            return _sources.Select(x => x.LastModified).Aggregate((x, y) => x != null && y != null? x.CompareTo(y) >= 0 ? x : y : null);
        }
        
        protected internal override TData LoadData()
        {
            return Translate(_sources.Select(x => x.GetData()));
        }

        protected internal abstract TData Translate(IEnumerable<TSourceData> source);
    }
}
