/*
 * Runs one end of a TCP tunnel in server or client mode, and both modes share a ConnManager built
 * from the ini's settings. A background loop checks status and sends alive messages every five
 * seconds. The server accepts links on serverPort and passes a link to the manager only after a
 * valid first message. The client connects out on its own thread and hands every socket accepted
 * on listenPort to the manager. Main returns 2 on bad arguments and otherwise loops forever.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using log4net;
using log4net.Config;

using Ixririo.Lib;
using Ixririo.Lib.Net;

namespace SockM
{
	/// <summary>
	/// The start: "server ini" or "client ini". Settings come from the ini's [Config] section.
	/// </summary>
	class Program
	{
		static readonly ILog logger = LogManager.GetLogger(typeof(Program));

		static int Main(string[] args)
		{
			if (args.Length != 2 || (args[0] != "server" && args[0] != "client"))
			{
				Console.Error.WriteLine("usage: SockM.exe server|client <ini>");
				return 2;
			}

			XmlConfigurator.Configure();

			var config = new Config();
			ConfigReader.ReadConfigFile(config, Path.GetFullPath(args[1]));

			var isServer = args[0] == "server";
			var manager = isServer ? new ConnManager(config) : new ConnManager(config, DateTime.Now.Ticks);

			// Both ends send alive often enough that the peer's 15-second silence check holds.
			new Thread(() =>
			{
				while (true)
				{
					Thread.Sleep(5000);
					manager.CheckStatus();
					manager.SendAlive();
				}
			}) { Name = "StatusLoop", IsBackground = true }.Start();

			if (isServer)
			{
				Serve(manager, config);
			}
			else
			{
				// The outgoing connect runs on a background thread so the main thread can start
				// accepting local connections at once.
				new Thread(manager.ConnectToServer) { Name = "ConnectToServer", IsBackground = true }.Start();

				var listener = new TcpListener(IPAddress.Any, config.listenPort);
				listener.Start();
				while (true)
				{
					manager.AddSocket(listener.AcceptSocket());
				}
			}
			return 0;
		}

		/// <summary>
		/// Accepts links; the first message decides whether the link resumes the previous one.
		/// </summary>
		static void Serve(ConnManager manager, Config config)
		{
			long lastClientId = 0;
			var buf = new byte[1024];

			var listener = new TcpListener(IPAddress.Any, config.serverPort);
			listener.Start();
			while (true)
			{
				var sock = listener.AcceptSocket();
				try
				{
					var stream = new NetworkStream(sock);
					var msg = Message.ReadFrom(stream, buf, 5000);
					if (msg.type == Message.TYPE_INIT || msg.type == Message.TYPE_RECONN)
					{
						var clientId = msg.longData[0];
						// A link resumes the previous session only when it asks to reconnect and
						// carries the same client id as the last link. For example, RECONN with id
						// 42 after a link from 42 resumes, while INIT, or RECONN with id 43,
						// starts fresh.
						manager.SetConnMsgForServer(sock, stream, msg.type == Message.TYPE_RECONN && clientId == lastClientId);
						// The id is recorded whether or not the link resumed, so only the most
						// recent client can resume.
						lastClientId = clientId;
						continue;
					}
					logger.Warn("unexpected first message : " + msg.type);
				}
				catch (Exception e)
				{
					logger.Warn("first message failed : " + sock.RemoteEndPoint, e);
				}
				// Only a wrong or failed first message reaches this close, because accepted links
				// leave through continue.
				SocketUtil.CloseSocket(sock);
			}
		}
	}
}
