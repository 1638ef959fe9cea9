/*
 * Lets a KeyValuePair be added to any dictionary by unpacking its key and value.
 */
using System.Collections.Generic;

namespace Common
{
	public static class IDictionaryExtensions
	{
		public static void Add<TKey, TValue>
		(
			this IDictionary<TKey, TValue> self,
			KeyValuePair<TKey, TValue> value
		)
		{
			self.Add(value.Key, value.Value);
		}
	}
}
