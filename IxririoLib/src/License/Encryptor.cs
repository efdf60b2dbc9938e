/*
 * Decrypts license codes stored as hex strings using DES. The static constructor derives both the
 * key and the IV from one constant string, and the matching Encrypt is private. EncodeStr
 * separately reshapes a code into five hyphen-joined groups of four characters.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace Ixririo.Lib.License
{
///ライセンスコード暗号化
public class Encryptor
{

	///暗号化時と複合化時に使用する共有キー
	private const String KEY_ENCODING = "YOUR_LICENSE_KEY";

	///DESで暗号化・複合化するプロバイダの生成
	private static DESCryptoServiceProvider DES;

	///staticコンストラクタ
	///DESで暗号化・複合化するのに必要な情報を準備する
	///パスワードからキーと初期化ベクトルを取得する
	static Encryptor()
	{
		//DESCryptoServiceProviderを作成
		DES = new DESCryptoServiceProvider();

		//DESの共有キーと初期化ベクトルを設定
		DES.Key = ResizeBytesArray(Encoding.ASCII.GetBytes(KEY_ENCODING), DES.Key.Length);
		// DES key and block sizes are both 8 bytes, so sizing the IV by the key length also fits.
		DES.IV = ResizeBytesArray(Encoding.ASCII.GetBytes(KEY_ENCODING), DES.Key.Length);
	}

	///文字列を暗号化する
	private static String Encrypt(String str)
	{
		//文字列をバイト型配列に変換する
		var strBytes = Encoding.UTF8.GetBytes(str);

		using (var ms = new MemoryStream()) {
			//CryptoStreamを作成して書き込む
			using (var cs = new CryptoStream(ms, DES.CreateEncryptor(),
				CryptoStreamMode.Write)) {
				cs.Write(strBytes, 0, strBytes.Length);
				// FlushFinalBlock writes the padded last block before ms is read; without it the
				// output would be short.
				cs.FlushFinalBlock();

				//暗号化されたデータを取得
				var encryptBytes = ms.ToArray();

				//暗号化されたデータを16進文字列に変換
				return TextUtil.ToHexStr(encryptBytes);
			}
		}
	}

	///暗号化された文字列（16進文字列）を複号化する
	///例外CryptographicExceptionがスローされた時は、パスワードが違う
	public static String Decrypt(String str)
	{
		//16進文字列をバイト型配列に変換する
		var strBytes = TextUtil.ParseHexStr(str);

		using (var ms = new MemoryStream()) {
			//CryptoStreamを作成して書き込む
			using (var cs = new CryptoStream(ms, DES.CreateDecryptor(),
				CryptoStreamMode.Write)) {
				cs.Write(strBytes, 0, strBytes.Length);
				cs.FlushFinalBlock();

				//複号化されたデータを取得
				var encryptBytes = ms.ToArray();

				//複号化された文字列に変換
				return Encoding.UTF8.GetString(encryptBytes);
			}
		}
	}

	//文字列を20バイトに収める
	public static String EncodeStr(String str)
	{
		//ハイフンを一旦けす
		str = str.Replace("-", "");
		// Examples: 12-34 becomes 1234, is padded with zeros and is cut to
		// 1234-0000-0000-0000-0000. A 24-character code keeps its last 20 characters, and a code
		// of exactly 20 is kept whole.
		if (str.Length < 20) {
			//文字列が20文字未満の場合は足りない分を0で埋める
			str = str + "00000000000000000000";
		} else {
			//文字列が20文字超える場合は後ろ20文字を抽出
			str = str.Substring(str.Length - 20);
		}

		//ハイフンをつける
		return str.Substring(0, 4) + "-"
			+ str.Substring(4, 4) + "-"
			+ str.Substring(8, 4) + "-"
			+ str.Substring(12, 4) + "-"
			+ str.Substring(16, 4);
	}

	///バイト配列を指定したサイズに切りそろえる
	///もし、バイト配列のサイズが指定サイズに満たない場合は
	///0で埋める
	///もし、バイト配列のサイズが指定サイズを超えている場合は
	///指定サイズで切る
	private static byte[] ResizeBytesArray(byte[] bytes, int newSize)
	{
		var newBytes = new byte[newSize];

		// Shorter input is copied and zero-padded. Longer input keeps its first newSize bytes,
		// because xor into a zeroed array copies each byte unchanged.
		if (bytes.Length <= newSize) {
			//指定サイズに満たない場合
			for (var i = 0; i < bytes.Length; i++) {
				newBytes[i] = bytes[i];
			}
		} else {
			//指定サイズを超える場合
			for (var i = 0; i < newSize; i++) {
				if (i < bytes.Length) {
					newBytes[i] ^= bytes[i];
				} else {
					newBytes[i] = 0;
				}
			}
		}
		return newBytes;
	}

}
}
