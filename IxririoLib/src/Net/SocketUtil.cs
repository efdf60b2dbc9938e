/*
 * Static TCP helpers that open a connected socket, close one without throwing, and read an exact
 * byte count from a network stream.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Ixririo.Lib.Net
{
	public class SocketUtil
	{

		// 接続したTCPソケットを返す。localEndPointがnullでなければ、そこから接続
		public static Socket ConnectTo(String host, int port, IPEndPoint localEndPoint)
		{
			var sock = new Socket(SocketType.Stream, ProtocolType.Tcp);
			try {
				if (localEndPoint != null)
					sock.Bind(localEndPoint);
				sock.Connect(host, port);
				return sock;
			} catch {
				// Closing here keeps a failed bind or connect from leaking the socket, and the
				// original exception is still rethrown to the caller.
				sock.Close();
				throw;
			}
		}

		// 例外を出さずに閉じる（nullなら何もしない）
		public static void CloseSocket(Socket sock)
		{
			if (sock == null)
				return;
			try {
				// Shutdown can throw on a socket that is already disconnected, and that case is
				// ignored so Close still runs.
				sock.Shutdown(SocketShutdown.Both);
			} catch (Exception) {
			}
			sock.Close();
		}

		// ちょうどlengthバイト読む。timeoutはミリ秒で、0なら無制限
		// ストリームの終わりはIOException
		public static void ReadBytes(NetworkStream stream, byte[] buf, int offset, int length, int timeout)
		{
			stream.ReadTimeout = (timeout == 0) ? Timeout.Infinite : timeout;
			while (length > 0) {
				var size = stream.Read(buf, offset, length);
				// A zero-byte read means the peer closed, so a short stream throws instead of
				// leaving the buffer partly filled.
				if (size <= 0)
					throw new IOException("end of stream");
				offset += size;
				length -= size;
			}
		}

	}
}
