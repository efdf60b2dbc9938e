/*
 * Converts byte arrays to uppercase hex strings with no separators, and converts those strings
 * back.
 */
using System;

namespace Ixririo.Lib
{
	public class TextUtil
	{

		// バイト配列を16進文字列にする
		public static String ToHexStr(byte[] bytes)
		{
			return BitConverter.ToString(bytes).Replace("-", "");
		}

		// 16進文字列をバイト配列にする
		public static byte[] ParseHexStr(String str)
		{
			// An odd trailing character is dropped, so "ABC" yields one byte.
			var bytes = new byte[str.Length / 2];
			for (var i = 0; i < bytes.Length; i++)
				bytes[i] = Convert.ToByte(str.Substring(i * 2, 2), 16);
			return bytes;
		}

	}
}
