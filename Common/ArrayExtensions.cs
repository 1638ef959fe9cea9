/*
 * Array helpers: an index lookup with a fallback value, and a ForEach that runs a callback on each
 * element.
 */
using System;

namespace Common
{
    public static class ArrayExtensions
    {
        public static T Spoof<T>(this T[] self, int index, T replacer) where T : class
        {
            // Only the upper bound is checked, so a negative index still throws.
            if (index >= self.Length)
            {
                return replacer;
            }
            return self[index];
        }

		public static void ForEach<T> (this T[] self, Action<T> callback)
		{
			foreach (T t in self) {
				callback (t);
			}
		}

    }
}
