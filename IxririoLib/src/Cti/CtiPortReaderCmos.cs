/*
 * Collects bytes from a 38400-baud, 8N1 port into bufMessage one at a time. Each time byte 0x5d
 * arrives, it checks whether the message now ends with the eight-byte end marker. A complete
 * message is decoded as Shift_JIS and searched for the CID field, whose first two colon-separated
 * values give the number and its type. Any result is reported to Cti, and the message is cleared
 * either way.
 */
using Ixririo.Lib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;

namespace Ixririo.Lib.Cti
{

// 
// CMOS ACコントローラ
// 
// ボーレート38400, パリティなし, データ長8bit, ストップビット1bit
// 
// [CID:...:...:...] を含み、[FSKEND] で終わるメッセージを受け取る
// 種別が e の時は非通知
// 

// 通信方法
// 着信時
//   受け取ったメッセージを確認し、通知
internal class CtiPortReaderCmos : CtiPortReaderBase
{
	private readonly List<byte> bufMessage = new List<byte>();

	/// <summary>
	/// Group 1 is the number and group 2 the type. The lazy matches stop at the first colons, and
	/// IgnoreCase lets the tag match in either case.
	/// </summary>
	private Regex regex = new Regex(@"\[CID:(.*?):(.*?):.*?\]", RegexOptions.IgnoreCase);

	internal CtiPortReaderCmos(String portName, Cti cti) : base(
		new SafeSerialPort(portName, 38400, Parity.None, 8, StopBits.One), cti)
	{
	}

	override public ICtiPortReader NewInstance()
	{
		return new CtiPortReaderCmos(port.PortName, cti);
	}

	override internal void ClearBuffer()
	{
		timeReadStart = DateTimeUtil.NULL_TIME;
		bufMessage.Clear();
	}

	internal override void DataReceived()
	{
		var length = port.Read(bufTemp, 0, bufTemp.Length);

		if (length <= 0)
			return;

		for (int i = 0; i < length; i++) {
			byte value = bufTemp[i];
			AddByte(value);
			if (value == 0x5d)
				ProcessBufMessage();
		}
	}

	private void AddByte(byte b)
	{
		var date = DateTime.Now;

		// Checked for every byte: if 10 s have passed since the message's first byte, the old
		// bytes are dropped and this byte starts a new message.
		if (timeReadStart != DateTimeUtil.NULL_TIME && timeReadStart.AddMilliseconds(TIMEOUT) < date) {
			// タイムアウト時は、バッファーをクリア
			ClearBuffer();
		}
		
		if (bufMessage.Count == 0)
			timeReadStart = date;
		bufMessage.Add(b);
	}

	private void ProcessBufMessage()
	{
		// もしメッセージの終わりでなかったら、やめる
		if (!CheckFskEnd())
			return;

		var bytes = bufMessage.ToArray();

		LogDebugBuffer("message read : ", bytes);

		var number = ParseNumber(bytes);
		if (number != null) {
			// 通知
			cti.notifyCalled(port.PortName, number);
		}

		ClearBuffer();
	}

	// メッセージから番号をパース
	private String ParseNumber(byte[] bytes)
	{
		var readString = System.Text.Encoding.GetEncoding("Shift_JIS").GetString(bytes, 0, bytes.Length);

		Match match = regex.Match(readString);
		if (match.Success) {
			var num = match.Groups[1].Value.Trim();
			var type = match.Groups[2].Value.Trim();

			// 非通知
			if (type == "e")
				return Cti.NUMBER_NONOTICE;

			long number ;
			// The trimmed text is returned instead of the parsed value, so leading zeros survive:
			// 0312345678 is reported as is. A type of e, or a number that does not parse, gives
			// the non-notice label.
			if (Int64.TryParse(num, out number))
				return num;

			// その他
			return Cti.NUMBER_NONOTICE;
		}

		// Without a CID field nothing is reported, though the caller still clears the message.
		return null;
	}

	private bool CheckFskEnd()
	{
		var length = bufMessage.Count;
		if (length < 8)
			return false;

		return bufMessage[length - 8] == 0x5b
			&& bufMessage[length - 7] == 0x46
			&& bufMessage[length - 6] == 0x53
			&& bufMessage[length - 5] == 0x4b
			&& bufMessage[length - 4] == 0x45
			&& bufMessage[length - 3] == 0x4e
			&& bufMessage[length - 2] == 0x44
			&& bufMessage[length - 1] == 0x5d;
	}

}
}
