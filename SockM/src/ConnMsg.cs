/*
 * Wraps the socket and stream that carry Message frames: a background thread reads each frame and
 * passes it to the received callback, and closing happens once and is reported through the closed
 * callback. Sends are serialized by lock(this), and a failed send or read closes the connection.
 */
using System;

using System.Net.Sockets;
using System.Threading;

using log4net;

using Ixririo.Lib;
using Ixririo.Lib.Net;

namespace SockM
{
	class ConnMsg
	{
		static readonly ILog logger = LogManager.GetLogger(typeof(ConnMsg));
		
		internal delegate void OnReceived(Message msg);
		internal delegate void OnClosed();

		readonly OnReceived received;
		readonly OnClosed closed;
		
		/// <summary>
		/// Separate buffers because reads run on the receive thread while sends run on callers'
		/// threads.
		/// </summary>
		readonly byte[] bufRead = new byte[1024];
		readonly byte[] bufWrite = new byte[1024];
		readonly Socket sock;
		readonly NetworkStream stream;

		bool isClosed = false;
		
		internal ConnMsg(Socket sock, NetworkStream stream, OnReceived received, OnClosed closed)
		{
			this.sock = sock;
			this.stream = stream;
			this.received = received;
			this.closed = closed;

			var thread = new Thread(ReceiveLoop);
			thread.Name = "MsgReceiveLoop";
			thread.IsBackground = true;
			thread.Start();
		}

		internal void SendMsg(Message msg)
		{
			try
			{
				lock (this)
				{
					if (isClosed) return;
					msg.WriteTo(stream, bufWrite);
				}
			}
			catch (Exception e)
			{
				logger.Warn("Send failed : " + sock, e);
				Close();
			}
		}

		internal void Close()
		{
			lock (this)
			{
				// A second Close returns here, so the closed callback runs only once.
				if (isClosed) return;

				isClosed = true;
				SocketUtil.CloseSocket(sock);
			}
			try
			{
				closed();
			}
			catch (Exception e)
			{
				logger.Warn("Close failed : " + sock, e);
			}
		}

		void ReceiveLoop()
		{
			while (!isClosed)
			{
				try
				{
					var msg = Message.ReadFrom(stream, bufRead, 0);

					// A null message is treated as end of stream; Close sets isClosed, which ends
					// the loop.
					if (msg == null)
					{
						Close();
						continue;
					}

					received(msg);
				}
				catch (System.IO.IOException)
				{
					Close();
					continue;
				}
				catch (Exception e)
				{
					logger.Warn("Receive failed : " + sock, e);
					Close();
				}
			}
		}
	}
}
