using System;
using System.Collections.Generic;

namespace Common
{
    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> self, Action<T> callback)
        {
            foreach (T t in self)
            {
                callback(t);
            }
        }

        /// <summary>
        /// Yields the item, then next(item), and so on until next gives null.
        /// </summary>
        public static IEnumerable<T> RecursiveEnumerable<T>(this T self, Func<T, T> next) where T : class
        {
            for (var item = self; item != null; item = next(item))
            {
                yield return item;
            }
        }
    }
}
