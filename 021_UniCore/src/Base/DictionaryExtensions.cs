using System.Collections.Generic;
using Uni.Core.Collections;

namespace Uni.Core.Base
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// A view of the dictionary whose indexer answers the default for a missing key.
        /// </summary>
        public static IDictionary<TKey, TValue> WithDefaultValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TValue defaultValue)
        {
            return new DefaultValueDictionary<TKey, TValue>(dictionary, defaultValue);
        }
    }
}
