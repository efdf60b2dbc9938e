/*
 * Packs and unpacks integers as big-endian bytes, most significant byte first, at an offset in a
 * caller-supplied array. Offset plus byte count must fit inside the array.
 */
namespace Ixririo.Lib
{
public class BytesUtil
{

	public static void Uint16ToBytes(int value, byte[] buf, int offset)
	{
		IntToBytes(value, buf, offset, 2);
	}

	public static void Int32ToBytes(int value, byte[] buf, int offset)
	{
		IntToBytes(value, buf, offset, 4);
	}

	/// <summary>
	/// Writes the low length bytes of value from the last position backwards and drops any higher
	/// bytes. For 0x1234 with length 2, buf[offset] gets 0x12 and buf[offset+1] gets 0x34.
	/// </summary>
	public static void IntToBytes(int value, byte[] buf, int offset, int length)
	{
		for (var i = 0; i < length; i++)
			buf[offset + length - 1 - i] = (byte)((value >> (i * 8)) & 0xff);
	}

	public static void LongToBytes(long value, byte[] buf, int offset)
	{
		for (var i = 0; i < 8; i++)
			buf[offset + 7 - i] = (byte)((value >> (i * 8)) & 0xff);
	}

	public static int BytesToUint16(byte[] buf, int offset)
	{
		return BytesToInt(buf, offset, 2);
	}

	public static int BytesToInt32(byte[] buf, int offset)
	{
		return BytesToInt(buf, offset, 4);
	}

	/// <summary>
	/// Rebuilds the value by shifting left 8 bits per byte. With length 4, a first byte of 0x80 or
	/// more gives a negative int.
	/// </summary>
	public static int BytesToInt(byte[] buf, int offset, int length)
	{
		var result = ByteToUint(buf[offset]);
		for (var i = 1; i < length; i++) {
			result <<= 8;
			result |= ByteToUint(buf[i + offset]);
		}
		return result;
	}

	public static long BytesToLong(byte[] buf, int offset)
	{
		long result = ByteToUint(buf[offset]);
		for (var i = 1; i < 8; i++) {
			result <<= 8;
			result |= (uint)ByteToUint(buf[i + offset]);
		}
		return result;
	}

	public static int ByteToUint(byte b)
	{
		if (b < 0)
			return (b & 0x7f) + 128;
		else
			return b;
	}

}
}
