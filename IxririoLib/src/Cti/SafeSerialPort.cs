/*
 * Extends SerialPort so that disposing still works after the device has vanished. Open records
 * that the port was opened and keeps its BaseStream. Dispose closes that stream itself when the
 * port reports closed even though it was opened. Open hides the base method, so this only applies
 * when it is called through a SafeSerialPort reference.
 */
using System;
using System.IO;
using System.IO.Ports;

namespace Ixririo.Lib.Cti
{
public class SafeSerialPort : SerialPort
{
	// そのポートが開いているかどうか
	
	private bool userOpen = false;
	// 開いた時のStream
	private Stream SafeBaseStream;

	public SafeSerialPort(String portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
		: base(portName, baudRate, parity, dataBits, stopBits)
	{
	}

	// openメソッドの挙動を制御する。
	public new void Open()
	{
		// open掛けるのはbase classに任せる
		base.Open();

		// openをtrueに。
		userOpen = true;

		// base.Open()に成功したので
		// BaseStreamを覚えておく。
		SafeBaseStream = this.BaseStream;
	}

	// .Disposeメソッドの制御を行う。
	public void Dispose()
	{
		this.Dispose(true);
	}

	protected override void Dispose(bool disposing)
	{
		// userOpenが有効＋isOpenがfalse＝
		// 本来はopen状態になっているはずなのに、
		// 実際は閉じている状態
		// これは、USBを引っこ抜いたとかそういうケース。
		if (this.userOpen && !this.IsOpen) {
			try {
				userOpen = false;
				// そのため、覚えておいたStreamをCloseする。
				// 本当に.Disposeで呼ばれたものか、デストラクタで
				// 出たものかを区別することが大事。
				if (disposing) {
					SafeBaseStream.Close();
				}
			} catch (UnauthorizedAccessException) {
				// Ignore
			}
		}
		// Streamの二重処理回避
		try {
			// ObjectDisposedException is ignored because the stream may already have been closed
			// above.
			base.Dispose(disposing);
		} catch (ObjectDisposedException) {
			// Ignore
		}
	}
}

}
