using System.Collections;
using System.Collections.Generic;

namespace Uni.Core.Collections
{
    /// <summary>
    /// A view of a dictionary whose indexer answers a default value for a missing key.
    /// </summary>
    public class DefaultValueDictionary<TKey, TValue> : IDictionary<TKey, TValue>
    {
        /// <summary>
        /// Writes and reads other than the indexer's get go straight to the inner dictionary.
        /// </summary>
        private readonly IDictionary<TKey, TValue> _inner;
        private readonly TValue _default;

        public DefaultValueDictionary(IDictionary<TKey, TValue> inner, TValue defaultValue)
        {
            _inner = inner;
            _default = defaultValue;
        }

        public TValue this[TKey key]
        {
            // Only this getter falls back to the default. A missing key is not added.
            get => _inner.TryGetValue(key, out var value) ? value : _default;
            set => _inner[key] = value;
        }

        public ICollection<TKey> Keys => _inner.Keys;
        public ICollection<TValue> Values => _inner.Values;
        public int Count => _inner.Count;
        public bool IsReadOnly => _inner.IsReadOnly;
        public void Add(TKey key, TValue value) => _inner.Add(key, value);
        public void Add(KeyValuePair<TKey, TValue> item) => _inner.Add(item);
        public void Clear() => _inner.Clear();
        public bool Contains(KeyValuePair<TKey, TValue> item) => _inner.Contains(item);
        public bool ContainsKey(TKey key) => _inner.ContainsKey(key);
        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) => _inner.CopyTo(array, arrayIndex);
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => _inner.GetEnumerator();
        public bool Remove(TKey key) => _inner.Remove(key);
        public bool Remove(KeyValuePair<TKey, TValue> item) => _inner.Remove(item);
        /// <summary>
        /// A missing key gives false here, not the default value.
        /// </summary>
        public bool TryGetValue(TKey key, out TValue value) => _inner.TryGetValue(key, out value);
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
