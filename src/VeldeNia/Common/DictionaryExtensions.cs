/*
 * Extension helpers for dictionaries: one renders entries as a JSON-like string for logging, the
 * other reads a key with a fallback.
 */
using System.Collections;
using UnityEngine;
using System.Collections.Generic;
namespace VeldeNia.Common
{
	public static class DictionaryExtensions
	{
		public static string ToDebugString<TKey, TValue>(this IDictionary<TKey, TValue> dic)
		{
			string output = "{\n";
			foreach (var key in dic.Keys)
			{
				// Length passes 3 only after the first entry, so commas go between entries; an
				// empty dictionary yields "{\n\n}".
				if (output.Length > 3)
				{
					output += ",\n";
				}
				var value = dic[key] != null ? dic[key].ToString() : "null";
				output += string.Format("  \"{0}\": \"{1}\"", key.ToString(), value);
			}
			output += "\n}";
			return output;
		}

		public static TValue GetValue<TKey, TValue>(this IDictionary<TKey, TValue> dic, TKey key, TValue def)
		{
			if (!dic.ContainsKey(key))
			{
				return def;
			}
			return dic[key];
		}
	}
}
