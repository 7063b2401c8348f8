using System;
using System.Collections.Generic;

namespace Uni.Core.Interfaces
{
    /// <summary>
    /// A dictionary that owns its values.
    /// </summary>
    public interface IDisposableDictionary<TKey, TValue> : IDictionary<TKey, TValue>, IDisposable
    {
    }
}
