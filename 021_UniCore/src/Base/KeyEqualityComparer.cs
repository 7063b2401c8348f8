using System;
using System.Collections.Generic;

namespace Uni.Core.Base
{
    /// <summary>
    /// Compares items by a key taken from each.
    /// </summary>
    public class KeyEqualityComparer<T> : IEqualityComparer<T>
    {
        private readonly Func<T, object> _key;
        private readonly Func<object, object, bool> _equals;
        private readonly Func<object, int> _hash;

        private KeyEqualityComparer(Func<T, object> key, Func<object, object, bool> equals, Func<object, int> hash)
        {
            _key = key;
            _equals = equals;
            _hash = hash;
        }

        public static KeyEqualityComparer<T> Create<TKey>(Func<T, TKey> key, IEqualityComparer<TKey> comparer = null)
        {
            comparer = comparer ?? EqualityComparer<TKey>.Default;
            // The key is boxed so that one class serves any key type. A null key hashes to 0.
            return new KeyEqualityComparer<T>(x => key(x), (a, b) => comparer.Equals((TKey)a, (TKey)b), k => k == null ? 0 : comparer.GetHashCode((TKey)k));
        }

        public bool Equals(T x, T y)
        {
            // Null items equal only each other, and no key is taken from a null item.
            if (x == null || y == null)
            {
                return x == null && y == null;
            }
            return _equals(_key(x), _key(y));
        }

        /// <summary>
        /// Null hashes to 0, which agrees with Equals.
        /// </summary>
        public int GetHashCode(T obj) => obj == null ? 0 : _hash(_key(obj));
    }
}
