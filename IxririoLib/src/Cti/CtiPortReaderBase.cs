/*
 * Shared serial-port lifecycle for the framed readers; subclasses supply the port settings,
 * ClearBuffer and the parsing DataReceived. OpenAndCheck and TryOpen clear the message state, open
 * the port and drain waiting bytes into bufTemp, and only then attach the data handler. The event
 * handler serializes calls with a lock on the reader. Any read or parse exception becomes a
 * disconnect that reports closed to Cti, unless the reader is being disposed.
 */
using Ixririo.Lib;
using System;
using System.IO.Ports;
using log4net;

namespace Ixririo.Lib.Cti
{
internal abstract class CtiPortReaderBase : ICtiPortReader
{
	/// <summary>
	/// Milliseconds a partial message may stay unfinished before a subclass discards it.
	/// </summary>
	internal static readonly int TIMEOUT = 10000;

	private static readonly ILog logger = LogManager.GetLogger(typeof(CtiPortReaderBase));

	internal readonly SafeSerialPort port;
	internal readonly Cti cti;
	internal bool disposed;

	internal readonly byte[] bufTemp = new byte[256];

	/// <summary>
	/// NULL_TIME means no message is in progress.
	/// </summary>
	internal DateTime timeReadStart = DateTimeUtil.NULL_TIME;

	internal CtiPortReaderBase(SafeSerialPort port, Cti cti)
	{
		this.port = port;
		this.cti = cti;
		// Read waits at most 10 ms, so draining ends with TimeoutException once the port is empty.
		this.port.ReadTimeout = 10;

		port.ErrorReceived += this.ErrorReceived;
	}

	abstract internal void ClearBuffer();

	// 開いて、バッファーを空にする
	public bool OpenAndCheck()
	{
		var portName = port.PortName;
		if (portName == "")
			return false;

		try {
			ClearBuffer();
			port.Open();

			ReadAndAbort();
			port.DataReceived += this.DataReceived;
			return true;

		} catch (Exception e) {
			logger.Warn("open failed : " + portName, e);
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
			ClearBuffer();
			port.Open();

			ReadAndAbort();
			port.DataReceived += this.DataReceived;
		} catch {
			return false;
		}
		return true;
	}

	abstract public ICtiPortReader NewInstance();

	// 解放する
	public void Dispose()
	{
		this.disposed = true;
		var portName = port.PortName;
		try {
			// Separate try blocks make sure the port is still disposed when closing throws.
			this.Disconnect(false);
		} catch (Exception e) {
			logger.Warn("close failed : " + portName, e);
		}
		try {
			port.Dispose();
		} catch (Exception e) {
			logger.Warn("close failed : " + portName, e);
		}
	}

	// エラー時
	private void ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
	{
		// 切断が呼ばれるまで、ポートが占有される。
		// それを防ぐため、切断を試行する。
		logger.Warn("error received : " + port.PortName);
		this.Disconnect(true);
	}

	// 読み取り時
	private void DataReceived(object sender, SerialDataReceivedEventArgs e)
	{
		lock (this) {
			try {
				// DataReceivedは複数スレッドで処理されることがあるらしい
				DataReceived();
			} catch (Exception e2) {
				// 読み取りエラー時は切断
				logger.Warn("data read error : " + port.PortName, e2);
				this.Disconnect(true);
			}
		}
	}

	abstract internal void DataReceived();

	/// <summary>
	/// Returns the first index in [start, end) of bufTemp that holds b, or -1. For example,
	/// searching 0x03 in bytes 02 41 03 from 0 to 3 gives 2.
	/// </summary>
	internal int FindByte(byte b, int start, int end)
	{
		for (int current = start; current < end; current++) {
			var value = bufTemp[current];
			if (value == b)
				return current;
		}
		return -1;
	}

	// バッファーを空にする
	private void ReadAndAbort()
	{
		try {
			int readLength;
			do {
				readLength = port.Read(bufTemp, 0, bufTemp.Length);
				LogInfoBuffer("message aborted : ", readLength);
			} while (readLength == bufTemp.Length);
		} catch (TimeoutException) {
		}
	}

	internal void LogInfoBuffer(String message, int length)
	{
		// Logs only when debug level is enabled.
		if (logger.IsDebugEnabled)
			logger.Debug(message + BitConverter.ToString(bufTemp, 0, length));
	}

	internal void LogDebugBuffer(String message, byte[] bytes)
	{
		if (logger.IsDebugEnabled)
			logger.Debug(message + BitConverter.ToString(bytes, 0, bytes.Length));
	}

	private void Disconnect(bool notify)
	{
		if (port.IsOpen) {
			var portName = port.PortName;
			try {
				port.Close();
			} catch (Exception e) {
				logger.Warn("close failed : " + portName, e);
			}

			// Disposeから呼び出されてなかったら、通知
			if (notify && !this.disposed) {
				try {
					// An exception from the closed handler is logged so that it does not propagate
					// out of Disconnect.
					cti.notifyClosed(portName);
				} catch (Exception e) {
					logger.Warn("notifyClosed failed : " + portName, e);
				}
			}
		}
	}
}
}
