/*
 * Wraps one tunnelled TCP socket: a background thread reads up to 1024 bytes at a time and passes
 * them with sockId to the received callback. Closing happens once and is reported through the
 * closed callback with errorDetected true when the socket itself ended or failed, and false when
 * Close was called from outside.
 */
using System;

using System.Net.Sockets;
using System.Threading;

using log4net;

using Ixririo.Lib;
using Ixririo.Lib.Net;

namespace SockM
{
	class ConnSock
	{
		static readonly ILog logger = LogManager.GetLogger(typeof(ConnSock));
		
		internal delegate void OnReceived(int sockId, byte[] data, int offset, int length);
		internal delegate void OnClosed(int sockId, bool errorDetected);

		readonly OnReceived received;
		readonly OnClosed closed;
		
		readonly byte[] buf = new byte[1024];
		internal readonly int sockId;
		readonly Socket sock;
		readonly NetworkStream stream;

		bool isClosed = false;
		
		internal ConnSock(int sockId, Socket sock, OnReceived received, OnClosed closed)
		{
			this.sockId = sockId;
			this.sock = sock;
			this.stream = new NetworkStream(sock);
			this.received = received;
			this.closed = closed;

			var thread = new Thread(ReceiveLoop);
			thread.Name = "SockReceiveLoop";
			thread.IsBackground = true;
			thread.Start();
		}

		internal void Close()
		{
			// The outside close passes false, so the owner does not report this close to the peer.
			Close(false);
		}

		void Close(bool errorDetected)
		{
			lock (this)
			{
				if (isClosed) return;

				isClosed = true;
				SocketUtil.CloseSocket(sock);
			}
			try
			{
				closed(sockId, errorDetected);
			}
			catch (Exception e)
			{
				logger.Warn("Close failed : " + sock, e);
			}
		}

		internal void SendData(byte[] data, int offset, int length)
		{
			try
			{
				lock (this)
				{
					if (isClosed) return;

					stream.Write(data, offset, length);
					stream.Flush();
				}
			}
			catch (Exception e)
			{
				logger.Warn("Send failed : " + sock, e);
				Close(true);
			}
		}

		void ReceiveLoop()
		{
			while (!isClosed)
			{
				try
				{
					int size = stream.Read(buf, 0, buf.Length);
					// A read of zero bytes means the remote end closed the connection.
					if (size <= 0)
					{
						Close(true);
						continue;
					}

					// The shared buf is passed as is; the receiver must copy it before this loop
					// reads again.
					received(sockId, buf, 0, size);
				}
				catch (System.IO.IOException)
				{
					Close(true);
					continue;
				}
				catch (Exception e)
				{
					logger.Warn("Receive failed : " + sock, e);
					Close(true);
				}
			}
		}
	}
}
