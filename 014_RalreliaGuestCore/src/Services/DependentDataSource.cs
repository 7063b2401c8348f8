/*
 * Caches a value derived from one source. It reloads whenever that source's LastModified changes
 * and converts the source's data through Translate.
 */
using System;
using Ralrelia.Guest.Core.Services.Interfaces;

namespace Ralrelia.Guest.Core.Services
{
    public abstract class DependentDataSource<TData, TSourceData> : CachedDataSource<TData>
    {
        private readonly IDataSource<TSourceData> _source;

        protected DependentDataSource(IDataSource<TSourceData> source)
        {
            _source = source;
        }

        protected internal override IComparable GetLastModified()
        {
            return _source.LastModified;
        }
        
        protected internal override TData LoadData()
        {
            return Translate(_source.GetData());
        }

        protected internal abstract TData Translate(TSourceData source);
    }
}
