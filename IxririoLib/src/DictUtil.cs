/*
 * Looks up a key and returns the value type's default instead of throwing when the key is absent.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace Ixririo.Lib
{
	public class DictUtil
	{

		public static V GetValue<K, V>(Dictionary<K, V> dictionary, K key)
		{
			if (dictionary.ContainsKey(key))
				return dictionary[key];
			return default(V);
		}

	}
}
