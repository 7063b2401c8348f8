using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Uni.Core.Base.Extensions
{
    public static class CollectionExtensions
    {
        public static string ToStringWithSeparator<T>(this IEnumerable<T> items, string separator = ", ")
        {
            return string.Join(separator, items);
        }

        /// <summary>
        /// The items' own strings in brackets, for logs.
        /// </summary>
        public static string ToDebugString<T>(this IEnumerable<T> items)
        {
            // Null gives "null". Null items appear as empty strings between the separators.
            return items == null ? "null" : "[" + items.ToStringWithSeparator() + "]";
        }

        public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);

        /// <summary>
        /// Any takes the first item, so a lazy source starts running.
        /// </summary>
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }

        /// <summary>
        /// The first item of each key, in order.
        /// </summary>
        public static IEnumerable<T> DistinctKey<T, TKey>(this IEnumerable<T> items, Func<T, TKey> key)
        {
            // One set serves every enumeration of the result. A second pass yields nothing for
            // keys that were already seen.
            var seen = new HashSet<TKey>();
            return items.Where(x => seen.Add(key(x)));
        }

        public static T AtMost<T>(this T value, T maximum) where T : IComparable
        {
            return value.CompareTo(maximum) > 0 ? maximum : value;
        }

        public static bool Contains(this string value, string part, StringComparison comparison)
        {
            // An empty part always gives true.
            return value.IndexOf(part, comparison) >= 0;
        }

        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default(TValue))
        {
            return dictionary.TryGetValue(key, out var value) ? value : defaultValue;
        }

        public static TValue GetValueOrDefault<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default(TValue))
        {
            return dictionary.TryGetValue(key, out var value) ? value : defaultValue;
        }

        /// <summary>
        /// Every index tuple of the array, last dimension fastest.
        /// </summary>
        public static IEnumerable<int[]> GetAllIndices(this Array array)
        {
            // An empty array yields nothing, since its bounds give no valid start.
            if (array.Length == 0)
            {
                yield break;
            }
            // Each dimension starts at its lower bound, so arrays not based at zero work. A 2×2
            // array gives [0,0], [0,1], [1,0], [1,1].
            var indices = Enumerable.Range(0, array.Rank).Select(array.GetLowerBound).ToArray();
            while (true)
            {
                // This yields a copy, because the indices change after each yield.
                yield return (int[])indices.Clone();
                var dimension = array.Rank - 1;
                // Like a carry, a dimension at its upper bound resets and the next one to the left
                // advances. When all dimensions wrap, the walk ends.
                while (dimension >= 0 && indices[dimension] == array.GetUpperBound(dimension))
                {
                    indices[dimension] = array.GetLowerBound(dimension);
                    dimension--;
                }
                if (dimension < 0)
                {
                    yield break;
                }
                indices[dimension]++;
            }
        }
    }
}
