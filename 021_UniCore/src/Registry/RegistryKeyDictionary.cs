using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Microsoft.Win32;
using Uni.Core.Interfaces;

namespace Uni.Core.Registry
{
    /// <summary>
    /// The sub-keys of a key by name, each as a view of TValue. Names that do not convert to
    /// TKey are not entries. Reading a missing entry creates it where the key is writable;
    /// removing one deletes its sub-key.
    /// </summary>
    internal class RegistryKeyDictionary<TKey, TValue> : IDisposableDictionary<TKey, TValue> where TValue : class
    {
        /// <summary>
        /// Key names pass through TKey's converter in both directions with the invariant culture,
        /// e.g. int 5 and "5".
        /// </summary>
        private static readonly TypeConverter KeyConverter = TypeDescriptor.GetConverter(typeof(TKey));

        private readonly IRegKey _key;
        private readonly bool _dispose;
        private readonly RegistryOptions _entryOptions;
        /// <summary>
        /// Views are cached per sub-key name without regard to case, as registry names are. Each
        /// view is opened with ownership of its sub-key and disposed by this dictionary.
        /// </summary>
        private readonly Dictionary<string, TValue> _views = new Dictionary<string, TValue>(StringComparer.OrdinalIgnoreCase);

        public RegistryKeyDictionary(IRegKey key, bool dispose, RegistryOptions entryOptions)
        {
            _key = key;
            _dispose = dispose;
            _entryOptions = entryOptions;
        }

        public TValue this[TKey key]
        {
            get
            {
                // An existing entry is opened first and created only when missing.
                // KeyNotFoundException follows only when neither yields a view.
                if (TryGetValue(key, out var value) || (value = Open(key, true)) != null)
                {
                    return value;
                }
                throw new KeyNotFoundException(Name(key));
            }
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// Keys are read from the registry on every call, so Count and Values list and convert
        /// every sub-key each time.
        /// </summary>
        public ICollection<TKey> Keys => Entries().ToList();

        /// <summary>
        /// Values and the enumerator read through the indexer, so a sub-key deleted after listing
        /// is created again when the key is writable.
        /// </summary>
        public ICollection<TValue> Values => Keys.Select(k => this[k]).ToList();

        public int Count => Keys.Count;

        public bool IsReadOnly => !RegistryView.IsWritable(_key);

        public bool ContainsKey(TKey key)
        {
            // Checks the registry rather than the cache, and creates no view.
            using (var sub = _key.OpenSubKey(Name(key), RegistryKeyPermissionCheck.ReadSubTree))
            {
                return sub != null;
            }
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            // Never creates a sub-key. It opens one writable when the parent is writable, so the
            // view can write.
            value = Open(key, false);
            return value != null;
        }

        public bool Remove(TKey key)
        {
            if (!ContainsKey(key))
            {
                return false;
            }
            var name = Name(key);
            lock (_views)
            {
                // The cached view is disposed before its tree is deleted, so no open handle
                // remains on the sub-key.
                if (_views.TryGetValue(name, out var view))
                {
                    ((IDisposable)view).Dispose();
                    _views.Remove(name);
                }
            }
            // With false, a sub-key deleted since the check above does not throw.
            _key.DeleteSubKeyTree(name, false);
            return true;
        }

        public void Clear()
        {
            // Keys is a fresh list, so removing entries while looping is allowed.
            foreach (var key in Keys)
            {
                Remove(key);
            }
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() =>
            Keys.Select(k => new KeyValuePair<TKey, TValue>(k, this[k])).GetEnumerator();

        /// <summary>
        /// Views are always disposed; the parent key is disposed only when this dictionary was
        /// given ownership of it.
        /// </summary>
        public void Dispose()
        {
            lock (_views)
            {
                foreach (IDisposable view in _views.Values)
                {
                    view.Dispose();
                }
                _views.Clear();
            }
            if (_dispose)
            {
                _key.Dispose();
            }
        }

        public void Add(TKey key, TValue value) => throw new NotSupportedException();

        public void Add(KeyValuePair<TKey, TValue> item) => throw new NotSupportedException();

        /// <summary>
        /// Only the key is compared; the value is ignored.
        /// </summary>
        public bool Contains(KeyValuePair<TKey, TValue> item) => ContainsKey(item.Key);

        /// <summary>
        /// Reading every entry opens every view, and can create sub-keys as noted for Values.
        /// </summary>
        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) => this.ToList().CopyTo(array, arrayIndex);

        public bool Remove(KeyValuePair<TKey, TValue> item) => Remove(item.Key);

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private TValue Open(TKey key, bool create)
        {
            var name = Name(key);
            lock (_views)
            {
                if (_views.TryGetValue(name, out var view))
                {
                    return view;
                }
                // The lock is held across the registry calls, so two callers cannot create two
                // views for one name.
                var sub = create
                    ? RegistryView.OpenOrCreate(_key, name, _entryOptions)
                    : _key.OpenSubKey(name, RegistryView.IsWritable(_key) ? RegistryKeyPermissionCheck.ReadWriteSubTree : RegistryKeyPermissionCheck.ReadSubTree);
                // A null view is not cached, so a later call can still open or create the entry.
                view = (TValue)RegistryView.Create(typeof(TValue), sub, true, null);
                if (view != null)
                {
                    _views[name] = view;
                }
                return view;
            }
        }

        private IEnumerable<TKey> Entries()
        {
            foreach (var name in _key.GetSubKeyNames())
            {
                TKey key;
                try
                {
                    // Names that do not convert are skipped, e.g. sub-key "abc" when TKey is int.
                    // The inner FormatException covers number converters that wrap it in a general
                    // Exception.
                    key = (TKey)KeyConverter.ConvertFromInvariantString(name);
                }
                catch (Exception e) when (e is FormatException || e is NotSupportedException || e is ArgumentException || e.InnerException is FormatException)
                {
                    continue;
                }
                yield return key;
            }
        }

        private static string Name(TKey key) => KeyConverter.ConvertToInvariantString(key);
    }
}
