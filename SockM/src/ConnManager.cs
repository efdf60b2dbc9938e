/*
 * Carries many TCP connections over one message connection to a peer, on either the client or the
 * server side. Each local socket is wrapped in a ConnSock under a sockId, and its open, data and
 * close events become messages sent through the single ConnMsg. Incoming messages open, feed or
 * close sockets on this side, and a new socket connects to config.toAddr and config.toPort.
 * Retry-type messages stay in msgList until the peer acknowledges them in an ALIVE message, and
 * are resent after a reconnect. State outlives a dropped connection for closeDetectionTimeout, and
 * all changes run under lock(this).
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Net;
using System.Net.Sockets;
using System.Threading;

using log4net;

using Ixririo.Lib;
using Ixririo.Lib.Net;

namespace SockM
{
	public class ConnManager
	{
		static readonly ILog logger = LogManager.GetLogger(typeof(ConnManager));

		readonly Config config;
		readonly long clientId;
		readonly bool isClient;

		ConnMsg connMsg;
		/// <summary>
		/// Tunnelled sockets of the current session by sockId; OnCloseSock removes an entry when
		/// its ConnSock closes.
		/// </summary>
		readonly Dictionary<int, ConnSock> id2ConnSock = new Dictionary<int, ConnSock>();
		/// <summary>
		/// The first socket added here gets id 1; ids in the map can also come from the peer's
		/// SOCK_CONN messages.
		/// </summary>
		int sockIdNext = 0;

		/// <summary>
		/// Sent retry-type messages not yet acknowledged, in ascending id order because each is
		/// created and added under lock(this) from one rising counter.
		/// </summary>
		readonly List<Message> msgList = new List<Message>();

		/// <summary>
		/// The session counts as resumable until closeDetectionTimeout past this time.
		/// </summary>
		DateTime timeClose = DateTime.Now;
		DateTime timeLastRecv = DateTime.Now;
		/// <summary>
		/// Last retry-type id processed since the previous ALIVE, or -1 for none; SendAlive reports
		/// it as the acknowledgement.
		/// </summary>
		long msgIdDone = -1;
		/// <summary>
		/// Last retry-type id processed; the server skips resent messages at or below it.
		/// </summary>
		long msgIdLast = -1;

		public ConnManager(Config config, long clientId)
		{
			this.config = config;
			this.clientId = clientId;
			this.isClient = true;
		}

		public ConnManager(Config config)
		{
			this.config = config;
			this.isClient = false;
		}

		/// <summary>
		/// Returns true while a connection exists or may still resume. Example with the default
		/// 120000 ms: after a close at time T it stays true until T plus two minutes; a later call
		/// with sockets open or messages buffered discards them through Reset.
		/// </summary>
		public bool CheckStatus()
		{
			lock (this)
			{
				var now = DateTime.Now;
				
				if (connMsg!=null && timeLastRecv.AddSeconds(15) < now)
				{
					if (logger.IsDebugEnabled) logger.Debug("alive timeout detected in ConnMsg");
					CloseConnMsg();
				}

				var isConnecting = connMsg!=null || now <= timeClose.AddMilliseconds(config.closeDetectionTimeout);
				
				if (!isConnecting && NeedReset())
				{
					if (logger.IsDebugEnabled) logger.Debug("close timeout detected in ConnMsg");
					Reset();
				}

				return isConnecting;
			}
		}

		public void SendAlive()
		{
			lock (this)
			{
				if (connMsg == null) return;

				var msg = Message.CreateMsgAlive(msgIdDone);

				SendMessage(msg);
				// The next ALIVE reports -1, which the receiver ignores, unless a new retry-type
				// message arrives first.
				msgIdDone = -1;
			}
		}

		/// <summary>
		/// Separate catches let Reset still discard sockets and buffers when closing the connection
		/// throws.
		/// </summary>
		public void CloseAndReset()
		{
			if (logger.IsDebugEnabled) logger.Debug("ENTER : ");
			
			try
			{
				CloseConnMsg();
			}
			catch (Exception e)
			{
				logger.Warn("close failed", e);
			}

			try
			{
				Reset();
			}
			catch (Exception e)
			{
				logger.Warn("reset failed", e);
			}

			if (logger.IsDebugEnabled) logger.Debug("EXIT : ");
		}

		public void AddSocket(Socket sock)
		{
			if (logger.IsDebugEnabled) logger.Debug("ENTER : " + sock.RemoteEndPoint + "-" + sock.LocalEndPoint);

			lock (this)
			{
				// An expired session refuses the socket; within the timeout but disconnected, the
				// socket is kept and its SOCK_CONN is only buffered until a reconnect.
				if (!CheckStatus())
				{
					SocketUtil.CloseSocket(sock);

					if (logger.IsDebugEnabled) logger.Debug("EXIT : ");
					return;
				}

				int sockId = Interlocked.Increment(ref sockIdNext);
				var connSock = new ConnSock(sockId, sock, OnRecvSock, OnCloseSock);
				id2ConnSock[sockId] = connSock;

				var localPort = ((IPEndPoint)sock.LocalEndPoint).Port;
				var msg = Message.CreateMsgSockConn(sockId, localPort);
				SendMessage(msg);
			}
			if (logger.IsDebugEnabled) logger.Debug("EXIT : ");
		}

		public void ConnectToServer()
		{
			if (logger.IsDebugEnabled) logger.Debug("ENTER : ");

			bool isFirstError = true;

			while (true)
			{
				Socket sock = null;
				try
				{
					// Checked on each attempt so a session that expires during retries is reset,
					// and the next connection sends INIT instead of RECONN.
					this.CheckStatus();

					sock = SocketUtil.ConnectTo(config.serverAddr, config.serverPort, null);
					this.SetConnMsgForClient(sock, this.clientId);
					break;
				}
				catch (Exception e)
				{
					if (isFirstError)
					{
						logger.Warn("error in Connect", e);
						isFirstError = false;
					}
					
					SocketUtil.CloseSocket(sock);
				}

				Thread.Sleep(config.connectRetryInterval);
			}

			if (logger.IsDebugEnabled) logger.Debug("EXIT : ");
		}

		public bool IsConnecting()
		{
			return connMsg != null;
		}

		public void SetConnMsgForClient(Socket sock, long clientId)
		{
			if (logger.IsDebugEnabled) logger.Debug("ENTER : " + sock.RemoteEndPoint + "-" + sock.LocalEndPoint + ", " + clientId);

			lock (this)
			{
				// True while the previous session may resume: the peer then gets RECONN followed
				// by every unacknowledged message; otherwise it gets INIT.
				var isReconn = CheckStatus();

				if (connMsg != null)
				{
					connMsg.Close();
				}

				// Restarting both times gives the new connection a full 15-second receive window.
				timeLastRecv = DateTime.Now;
				timeClose = DateTime.Now;
				connMsg = new ConnMsg(sock, new NetworkStream(sock), OnRecvMsg, OnCloseMsg);

				Message initMsg;
				if (isReconn)
				{
					initMsg = Message.CreateMsgReconn(clientId);
				}
				else
				{
					initMsg = Message.CreateMsgInit(clientId);
				}
				SendMessage(initMsg);

				if (isReconn)
				{
					ResendMessages();
				}
			}
			if (logger.IsDebugEnabled) logger.Debug("EXIT : ");
		}


		/// <summary>
		/// isReconn comes from the caller; without it, Reset discards the sockets and buffers of
		/// any earlier session.
		/// </summary>
		public void SetConnMsgForServer(Socket sock, NetworkStream stream, bool isReconn)
		{
			if (logger.IsDebugEnabled) logger.Debug("ENTER : " + sock.RemoteEndPoint + "-" + sock.LocalEndPoint + ", " + isReconn);

			lock (this)
			{
				CheckStatus();

				if (connMsg != null)
				{
					connMsg.Close();
				}

				timeLastRecv = DateTime.Now;
				timeClose = DateTime.Now;
				connMsg = new ConnMsg(sock, stream, OnRecvMsg, OnCloseMsg);

				if (isReconn)
				{
					ResendMessages();
				}
				else
				{
					Reset();
				}
			}
			if (logger.IsDebugEnabled) logger.Debug("EXIT : ");
		}
		
		void OnRecvSock(int sockId, byte[] buf, int offset, int length)
		{
			lock (this)
			{
				// Copied because ConnSock passes its own read buffer, which its next read
				// overwrites while the message may still wait in msgList.
				var data = new byte[length];
				Array.Copy(buf, offset, data, 0, length);
				var msg = Message.CreateMsgData(sockId, data);

				SendMessage(msg);
			}
		}

		void OnCloseSock(int sockId, bool errorDetected)
		{
			if (logger.IsDebugEnabled) logger.Debug("ENTER : ");
			
			lock (this)
			{
				id2ConnSock.Remove(sockId);
				
				// Only a close caused by the socket itself is reported; a close ordered by
				// SOCK_CLOSE or Reset passes false, so nothing is echoed back.
				if (errorDetected)
				{
					var msgSockClose = Message.CreateMsgSockClose(sockId);
					SendMessage(msgSockClose);
				}
			}
			
			if (logger.IsDebugEnabled) logger.Debug("EXIT : ");
		}

		void OnCloseMsg()
		{
			if (logger.IsDebugEnabled) logger.Debug("ENTER : ");
			
			lock (this)
			{
				// With connMsg null, sends only buffer; the client then stays in the
				// ConnectToServer retry loop until a new connection is set.
				connMsg = null;
				timeClose = DateTime.Now;
			
				// client - reconnect
				if (this.isClient)
				{
					ConnectToServer();
				}
			}
			
			if (logger.IsDebugEnabled) logger.Debug("EXIT : ");
		}

		void OnRecvMsg(Message msg)
		{
			lock (this)
			{
				// Any message, ALIVE included, holds off the 15-second timeout in CheckStatus.
				timeLastRecv = DateTime.Now;

				// message log
				if (logger.IsDebugEnabled && msg.IsTypeLogging())
				{
					logger.Debug("RecvMsg : " + msg.GetLoggingStr());
				}

				// - skip a retry-type message resent after a reconnect but already processed; only
				// the server skips, as a client can't tell a resumed server from a restarted one,
				// whose ids start again
				if (!isClient && msg.IsTypeRetry() && msg.id <= msgIdLast)
				{
					this.msgIdDone = msg.id;
					return;
				}

				switch (msg.type)
				{
					// - open connection
					case Message.TYPE_SOCK_CONN:
					{
						var sockId = msg.intData[0];

						Socket sock = null;
						try
						{
							sock = SocketUtil.ConnectTo(config.toAddr, config.toPort, null);
						}
						catch (Exception e)
						{
							logger.Warn("connect failed", e);
							SocketUtil.CloseSocket(sock);

							// The target could not be reached, so the peer is told to close its
							// end of this sockId.
							var msgClose = Message.CreateMsgSockClose(sockId);
							SendMessage(msgClose);
							break;
						}

						var connSock = new ConnSock(sockId, sock, OnRecvSock, OnCloseSock);
						id2ConnSock[sockId] = connSock;
						break;
					}

					// - close connection
					case Message.TYPE_SOCK_CLOSE:
					{
						var sockId = msg.intData[0];
						var connSock = DictUtil.GetValue(id2ConnSock, sockId);
						if (connSock != null)
						{
							connSock.Close();
						}
						break;
					}

					// - send data
					case Message.TYPE_DATA:
					{
						var sockId = msg.intData[0];
						var connSock = DictUtil.GetValue(id2ConnSock, sockId);
						if (connSock != null)
						{
							connSock.SendData(msg.data, 0, msg.data.Length);
						}
						else
						{
							// This side has no socket for the id, so the peer is asked to close
							// its end.
							var msgClose = Message.CreateMsgSockClose(sockId);
							SendMessage(msgClose);
						}
						break;
					}	

					// - alive
					case Message.TYPE_ALIVE:
					{
						var msgId = msg.longData[0];

						if (msgId != -1)
						{
							// Drops the acknowledged prefix. Example: buffered ids 5, 7, 9 and
							// acknowledged id 7 give removeCount 2, leaving 9.
							int removeCount = 0;
							for (int i=0; i<this.msgList.Count; i++)
							{
								var one = this.msgList[i];
								if (one.id <= msgId)
								{
									removeCount++;
								}
								else
								{
									break;
								}
							}

							if (removeCount != 0)
							{
								this.msgList.RemoveRange(0, removeCount);
							}
						}

						break;
					}

					default:
						logger.Warn("igrenored message : " + msg.type);
						break;
				}

				// - update msgIdDone
				if (msg.IsTypeRetry())
				{
					this.msgIdDone = msg.id;
					this.msgIdLast = msg.id;
				}
			}
		}

		void SendMessage(Message msg)
		{
			// Buffered before sending, so a message sent while disconnected goes out later through
			// ResendMessages.
			if (msg.IsTypeRetry())
				msgList.Add(msg);

			SendMessageWithoutBuf(msg);
		}

		void SendMessageWithoutBuf(Message msg)
		{
			if (connMsg != null)
			{
				if (logger.IsDebugEnabled && msg.IsTypeLogging())
				{
					logger.Debug("SendMsg : " + msg.GetLoggingStr());
				}

				connMsg.SendMsg(msg);
			}
		}

		void ResendMessages()
		{
			// Original ids are kept, which lets the server skip those it already processed.
			foreach (var msg in msgList)
			{
				SendMessageWithoutBuf(msg);
			}
		}

		void CloseConnMsg()
		{
			if (logger.IsDebugEnabled) logger.Debug("ENTER : ");

			if (connMsg != null)
			{
				// Cleared first: the closed callback may reconnect the client and set a new one.
				var closing = connMsg;
				connMsg = null;
				timeClose = DateTime.Now;
				closing.Close();
			}
			
			if (logger.IsDebugEnabled) logger.Debug("EXIT : ");
		}

		bool NeedReset()
		{
			return id2ConnSock.Count != 0 || msgList.Count != 0;
		}

		void Reset()
		{
			if (logger.IsDebugEnabled) logger.Debug("ENTER : ");

			// ToArray is needed because each Close calls OnCloseSock, which removes its entry from
			// id2ConnSock during the loop.
			foreach (ConnSock connSock in id2ConnSock.Values.ToArray())
			{
				connSock.Close();
			}
			id2ConnSock.Clear();

			msgList.Clear();
			msgIdLast = -1;

			if (logger.IsDebugEnabled) logger.Debug("EXIT : ");
		}
	}
}
