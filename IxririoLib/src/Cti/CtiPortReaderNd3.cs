/*
 * Frames caller messages from a 9600-baud, 7-bit, even-parity port between byte 0x02 and byte
 * 0x03. Each DataReceived reads a chunk into bufTemp and first finishes any message still open
 * from an earlier chunk. It then scans the chunk for further start bytes, and each complete
 * start-to-end span is copied into bufMessage, parsed and reported to Cti. An unfinished span
 * stays in bufMessage, with its start time, for the next chunk.
 */
using Ixririo.Lib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Text;

namespace Ixririo.Lib.Cti
{

// 成田デジタル3通信方式着信表示器
//
// ボーレート9600, ビット数7, ストップビット1, パリティ偶数, フロー制御なし
//
// メッセージは 0x02 (STX) で始まり、0x03 (ETX) で終わる
// 11文字目から20文字が番号
// 　P : 非通知
// 　O, S : 表示圏外
// 　C : 公衆電話
// 　E, 空 : 不明

/// <remarks>
/// Narita Digital 3を使用した実装
/// </remarks>
internal class CtiPortReaderNd3 : CtiPortReaderBase
{
	private readonly List<byte> bufMessage = new List<byte>();

	internal CtiPortReaderNd3(String portName, Cti cti) : base(
		new SafeSerialPort(portName, 9600, Parity.Even, 7, StopBits.One), cti)
	{
	}

	override public ICtiPortReader NewInstance()
	{
		return new CtiPortReaderNd3(port.PortName, cti);
	}

	override internal void ClearBuffer()
	{
		timeReadStart = DateTimeUtil.NULL_TIME;
		bufMessage.Clear();
	}

	internal override void DataReceived()
	{
		var length = port.Read(bufTemp, 0, bufTemp.Length);

		// もし遅延してたらバッファークリア
		DateTime now = DateTime.Now;

		// 次の処理開始位置
		int current = 0;

		// バッファーに受信中なら
		if (timeReadStart != DateTimeUtil.NULL_TIME) {
			// The 10 s limit runs from the chunk where the start byte was found. Past it, the
			// stored bytes are dropped and this chunk is scanned for a fresh start.
			if (timeReadStart.AddMilliseconds(TIMEOUT) < now) {
				// 受信中で、時間がたっていたら、バッファーをクリア
				ClearBuffer();

			} else {

				// 最初の終わりまで探す
				current = FindEnd(0, length);

				// もし終わりがなかったら、そのままストック
				if (current == -1) {
					// No end byte yet, so the whole chunk joins the message and waits for more.
					AddBytes(0, length - 1);
					return;
				}

				// あったら、処理
				AddBytes(0, current);
				ProcessMessage();
			}
		}

		// 着信開始データを探す
		while (current < length) {
			// Bytes before a start byte are ignored. For example, a chunk 41 02 ... 03 02 42
			// yields one complete message and leaves 02 42 stored as the start of the next.
			var start = FindStart(current, length);

			// なかったら無視
			if (start == -1)
				return;
			timeReadStart = now;

			// あったら終わり探す
			var end = FindEnd(start + 1, length);

			// 終わりが見つからなければストック
			if (end == -1) {
				AddBytes(start, length - 1);
				return;
			}

			// 見つかったら、処理
			AddBytes(start, end);
			ProcessMessage();

			// 次の開始位置で着信開始を探す
			current = end + 1;
		}
	}

	private int FindStart(int start, int end)
	{
		return FindByte(0x02, start, end);
	}

	private int FindEnd(int start, int end)
	{
		return FindByte(0x03, start, end);
	}

	// バッファーの対象部分をメッセージに入れる
	private void AddBytes(int start, int end)
	{
		// end is inclusive, so the start and end bytes are stored too.
		for (int index = start; index <= end; index++) {
			var value = bufTemp[index];
			bufMessage.Add(value);
		}
	}

	// メッセージを処理して、着信を通知する
	void ProcessMessage()
	{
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
		// A message under 31 bytes is ignored without notification, since it cannot hold 20 number
		// bytes from offset 10 plus its end byte.
		if (bufMessage.Count < 31)
			return null;

		// 通話開始
		var str = System.Text.Encoding.GetEncoding("Shift_JIS").GetString(bytes, 10, 20);
		str = str.Trim();

		switch (str) {
		case "P":
			return Cti.NUMBER_NONOTICE;
		case "O":
		case "S":
			return Cti.NUMBER_OUTOFRANGE;
		case "C":
			return Cti.NUMBER_PUBLIC;
		case "E":
		case "":
			return Cti.NUMBER_UNKNOWN;
		}
		return str;
	}

}
}
