using System;
using System.Collections.Generic;

namespace Maw.Common.Extensions
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// The elements whose key was not seen before, in their order: the first of each key stays.
        /// </summary>
        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (keySelector == null) throw new ArgumentNullException(nameof(keySelector));
            return Iterate(source, keySelector);
        }

        private static IEnumerable<TSource> Iterate<TSource, TKey>(IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            var seen = new HashSet<TKey>();
            foreach (var element in source)
            {
                if (seen.Add(keySelector(element)))
                {
                    yield return element;
                }
            }
        }
    }
}
