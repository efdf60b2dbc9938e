/*
 * Reads fixed 31-byte caller-ID frames from a 9600-baud, 7-bit, even-parity port. DataReceived
 * gathers bytes into buffer at position current and times each frame from its first byte. When the
 * buffer is full, ProcessBuffer acknowledges the frame, parses the number from bytes 10 to 29 and
 * reports it to Cti; anything still waiting on the port is then read and thrown away. Opening and
 * recovery both reset current and drain the port before DataReceived is attached.
 */
using Ixririo.Lib;
using System;
using System.IO.Ports;
using System.Text;
using log4net;

namespace Ixririo.Lib.Cti
{
internal class CtiPortReader : ICtiPortReader
{
	private static readonly ILog logger = LogManager.GetLogger(typeof(CtiPortReader));
	private static readonly byte[] MSG_ACK = {
		0x06,
	};
	private static readonly byte[] MSG_CHECK = {
		0x02, 0x4D, 0x30, 0x31, 0x03
	};

	/// <summary>
	/// A partial frame older than this is dropped on the next DataReceived.
	/// </summary>
	private static readonly TimeSpan TIMEOUT = new TimeSpan(0, 0, 10);
	/// <summary>
	/// A frame that finishes within this span of the previous one is acknowledged but not reported.
	/// </summary>
	private static readonly TimeSpan TIME_DUPLICATE = new TimeSpan(0, 0, 3);

	private readonly byte[] buffer = new byte[8 + 23];

	private readonly SafeSerialPort port;

	private Cti cti;

	private DateTime timeReadStart;
	private DateTime timeReadPrev;

	private int current;

	private bool disposed;

	internal CtiPortReader(String portName, Cti cti)
	{
		this.port = new SafeSerialPort(portName, 9600, Parity.Even, 7, StopBits.One);
		this.cti = cti;
		// Read waits at most 10 ms, so a drain loop ends with TimeoutException as soon as the port
		// is empty.
		this.port.ReadTimeout = 10;

		port.ErrorReceived += this.ErrorReceived;
	}

	public ICtiPortReader NewInstance()
	{
		return new CtiPortReader(port.PortName, cti);
	}

	// 開いて、バッファーを空にする
	public bool OpenAndCheck()
	{
		var portName = port.PortName;
		if (portName == "")
			return false;

		try {
			current = 0;
			port.Open();

			// Draining before subscribing keeps bytes left from before the open from being taken
			// as the start of a frame.
			ReadAndAbort();
			port.DataReceived += this.DataReceived;
			return true;
		} catch (Exception e) {
			logger.Warn("open failed : " + portName, e);
			// Passing false means a failed open is not reported as a disconnection.
			this.Disconnect(false);
			return false;
		}
	}

	// PortNameを取得
	public String GetPortName()
	{
		return port.PortName;
	}

	// 開けるか試す
	public bool TryOpen()
	{
		var portName = port.PortName;
		if (portName == "")
			return false;

		try {
			current = 0;
			port.Open();

			ReadAndAbort();
			port.DataReceived += this.DataReceived;
		} catch {
			return false;
		}
		return true;
	}

	// 解放する
	public void Dispose()
	{
		// Set before Disconnect so that closing here never raises the closed event.
		this.disposed = true;
		var portName = port.PortName;
		try {
			this.Disconnect(false);
			port.Dispose();
		} catch (Exception e) {
			logger.Warn("close failed : " + portName, e);
		}
	}

	// 切断する
	private void Disconnect(bool notify)
	{
		if (port.IsOpen) {
			var portName = port.PortName;
			port.Close();

			// Disposeから呼び出されてなかったら、通知
			if (notify && !this.disposed)
				cti.notifyClosed(portName);
		}
	}

	// エラー時
	private void ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
	{
		// 切断が呼ばれるまで、ポートが占有される。
		// それを防ぐため、切断を試行する。
		logger.Warn("error received : " + port.PortName);
		// Closing frees the port, and the closed event then removes this reader from Cti.
		this.Disconnect(true);
	}

	// 送信メッセージを記録しながら送信
	private void Write(byte[] message)
	{
		port.Write(message, 0, message.Length);

		if (logger.IsDebugEnabled)
			logger.Debug("message write : " + BitConverter.ToString(message));
	}

	// バッファーのデータ(とメッセージ)をログに出力する
	private void LogBuffer(String message, int length)
	{
		if (logger.IsInfoEnabled)
			logger.Info(message + BitConverter.ToString(buffer, 0, length));
	}

	// バッファーを空にする
	private void ReadAndAbort()
	{
		try {
			int readLength;
			do {
				// Repeats only while a read fills the whole buffer, since more data may still be
				// waiting.
				readLength = port.Read(buffer, 0, buffer.Length);
				LogBuffer("message aborted : ", readLength);
			} while (readLength == buffer.Length);
		} catch (TimeoutException) {
		}
	}

	// 読み取り時
	private void DataReceived(object sender, SerialDataReceivedEventArgs e)
	{
		try {
			// 読みながら、タイムアウトを確認

			if (current != 0) {
				// Example: a frame began 11 s ago and has 12 bytes. It is logged and dropped, and
				// this event's data is kept only if a single read fills all 31 bytes.
				if (timeReadStart.CompareTo(DateTime.Now.Subtract(TIMEOUT)) < 0) {
					LogBuffer("message aborted : ", current);
					current = 0;

					// タイムアウト時は、もし読めたら、処理
					var readLength = port.Read(buffer, 0, buffer.Length);
					if (readLength == buffer.Length) {
						ProcessBuffer();

						// タイムアウト時は、全て捨てる
						ReadAndAbort();
					} else {
						LogBuffer("message aborted : ", readLength);
					}
					return;
				}
			}

			if (current == 0)
				timeReadStart = DateTime.Now;

			var length = port.Read(buffer, current, buffer.Length - current);
			current += length;

			if (current == buffer.Length) {
				ProcessBuffer();

				// 残りは、全て捨てる
				ReadAndAbort();
			}
		} catch (Exception e2) {
			// 読み取りエラー時は切断
			logger.Warn("data read error : " + port.PortName, e2);
			this.Disconnect(true);
		}
	}

	// バッファーを処理
	private void ProcessBuffer()
	{
		if (logger.IsDebugEnabled)
			logger.Debug("message read : " + BitConverter.ToString(buffer, 0, buffer.Length));

		// 応答
		Write(MSG_ACK);

		// 二重着信を防ぐ。
		if (timeReadPrev.Add(TIME_DUPLICATE).CompareTo(DateTime.Now) < 0) {
			var number = ParseNumber(buffer);

			// 通知
			cti.notifyCalled(port.PortName, number);
		}
		

		// Resetting current makes the next byte start a new frame.
		current = 0;
		// Updated even when the frame was suppressed, so frames arriving less than 3 s apart keep
		// being suppressed. Its initial DateTime.MinValue lets the first frame through.
		timeReadPrev = DateTime.Now;
	}

	// メッセージから番号をパース
	private static String ParseNumber(byte[] message)
	{
		// Bytes 10 to 29 hold the number, with surrounding whitespace trimmed. Single-letter codes
		// map to the fixed labels, and an empty result becomes unknown.
		var str = System.Text.Encoding.GetEncoding("Shift_JIS").GetString(message, 10, 20);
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
