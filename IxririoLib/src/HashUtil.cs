/*
 * Returns the MD5 of the string's UTF-8 bytes as 32 lowercase hex characters, with the dashes
 * BitConverter inserts removed.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace Ixririo.Lib
{
	public class HashUtil
	{

		// 文字列をハッシュ値（md5）にして返す
		public static String Hash(String str)
		{
			using (var md5 = MD5.Create()) {
				var strBytes = Encoding.UTF8.GetBytes(str);
				var hashBytes = md5.ComputeHash(strBytes);
				return BitConverter.ToString(hashBytes).ToLower().Replace("-", "");
			}
		}

	}
}
