/*
 * Keeps one serial reader per port name and relays the readers' events. Readers call notifyCalled
 * when a caller number arrives and notifyClosed when their port drops, and these raise the called
 * and closed events on the reader's thread. All access to the port-to-reader map happens under a
 * lock on the map itself. A background thread started in the constructor wakes every minute and
 * opens a fresh reader for each registered port; if that succeeds the fresh reader replaces the
 * old one, otherwise it is discarded.
 */
using Ixririo.Lib;
using System;
using System.Collections.Generic;
using System.Threading;
using log4net;

namespace Ixririo.Lib.Cti
{
public class Cti
{

	// 固定の番号
	public const String NUMBER_NONOTICE = "非通知";// 非通知
	public const String NUMBER_PUBLIC = "公衆電話";// 公衆電話
	public const String NUMBER_OUTOFRANGE = "表示圏外";// 表示圏外
	public const String NUMBER_UNKNOWN = "不明";// 不明
	public const String NUMBER_NOPHONE = "電話着信以外";// 電話着信以外

	// ポートのタイプ
	public const int TYPE_USB = 0;
	public const int TYPE_ND3 = 1;
	public const int TYPE_CMOS = 10;

	private static readonly ILog logger = LogManager.GetLogger(typeof(Cti));

	public delegate void Called(String portName, String number);

	public delegate void Closed(String portName);

	// イベント
	public event Called called;
	public event Closed closed;

	// ポートPortName : ポートReader
	private Dictionary<String, ICtiPortReader> port2Reader = new Dictionary<String, ICtiPortReader>();

	public Cti()
	{
		// 切断確認スレッド
		new Thread(this.CheckPortConnectionLoop) {
			Name = "CheckPortConnectionLoop",
			IsBackground = true
		}.Start();
	}

	// 開く
	public bool Open(String portName, int type)
	{
		// Returns true without any change if the port is already registered, even when a different
		// type is asked for. Unknown type values fall back to the USB reader. A reader that fails
		// to open is disposed and never registered.
		lock (port2Reader) {
			if (IsConnecting(portName))
				return true;

			ICtiPortReader portReader;
			if (type == TYPE_USB)
				portReader = new CtiPortReader(portName, this);
			else if (type == TYPE_ND3)
				portReader = new CtiPortReaderNd3(portName, this);
			else if (type == TYPE_CMOS)
				portReader = new CtiPortReaderCmos(portName, this);
			else
				portReader = new CtiPortReader(portName, this);

			if (!portReader.OpenAndCheck()) {
				portReader.Dispose();
				return false;
			}

			port2Reader[portName] = portReader;
			return true;
		}
	}

	// ポートの通信中判定
	public bool IsConnecting()
	{
		lock (port2Reader) {
			return port2Reader.Count != 0;
		}
	}

	// ポートの通信中判定
	public bool IsConnecting(String portName)
	{
		lock (port2Reader) {
			return port2Reader.ContainsKey(portName);
		}
	}

	// 閉じる
	public void Close(String portName)
	{
		lock (port2Reader) {
			if (!port2Reader.ContainsKey(portName))
				return;
			var portReader = port2Reader[portName];
			port2Reader.Remove(portName);
			portReader.Dispose();
		}
	}

	// 全てのポートを閉じる
	public void CloseAll()
	{
		Dispose();
	}

	// 有効な番号か
	public static bool IsValidNumber(String number)
	{
		// The empty string and each fixed placeholder label count as invalid, so only an actual
		// number passes.
		return number != "" &&
			number != NUMBER_NONOTICE &&
			number != NUMBER_PUBLIC &&
			number != NUMBER_OUTOFRANGE &&
			number != NUMBER_UNKNOWN &&
			number != NUMBER_NOPHONE;
	}

	// 通知
	internal void notifyCalled(String portName, String number)
	{
		if (called != null)
			called(portName, number);
	}

	// 切断通知
	internal void notifyClosed(String portName)
	{
		// Removing the port first means the reconnect loop stops retrying it and Open can register
		// it again.
		lock (port2Reader) {
			port2Reader.Remove(portName);
		}
		if (closed != null)
			closed(portName);
	}

	// 全てDispose
	private void Dispose()
	{
		lock (port2Reader) {
			foreach (var portReader in port2Reader.Values) {
				portReader.Dispose();
			}
			port2Reader.Clear();
		}
	}

	// 一定間隔で全ポートの切断確認
	private void CheckPortConnectionLoop()
	{
		for (;;) {
			try {
				// 1分間
				Thread.Sleep(1000 * 60);

				lock (port2Reader) {

					// リストにする
					var portReaderList = new List<ICtiPortReader>();
					// The values are copied first because assigning into port2Reader while
					// enumerating its Values would invalidate the enumerator.
					foreach (var portReader in port2Reader.Values) {
						portReaderList.Add(portReader);
					}

					// リストを回して
					foreach (var portReader in portReaderList) {

						var port = portReader.GetPortName();
						var newPortReader = portReader.NewInstance();
						if (newPortReader.TryOpen()) {
							portReader.Dispose();
							port2Reader[port] = newPortReader;
						} else {
							newPortReader.Dispose();
						}
					}
				}
			} catch (Exception e) {
				// Every exception is logged and the loop goes on, so the thread keeps running.
				logger.Warn("exception occurred : " + e.Message, e);
			}
		}
	}

}
}
