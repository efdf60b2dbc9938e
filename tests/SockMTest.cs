/*
 * Integration tests that run SockM.exe under mono as a server and a client, each reading its own
 * temp ini. They pass traffic between test sockets and a loopback target listener. The fixture
 * starts the target on an ephemeral port in its constructor. Dispose kills every started process,
 * stops the target and deletes the ini files. StartTunnel routes a local client port through the
 * link to the target, and the nested Relay can sit in that link to cut it on demand. One test
 * instead checks Message framing directly over a target connection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using SockM;
using Xunit;

namespace Tests
{
	/// <summary>
	/// SockM.exe started as a server and a client on loopback ports chosen here.
	/// </summary>
	public class SockMTest : IDisposable
	{
		readonly List<Process> processes = new List<Process>();
		readonly List<string> inis = new List<string>();
		readonly TcpListener target = new TcpListener(IPAddress.Loopback, 0);

		public SockMTest()
		{
			target.Start();
		}

		public void Dispose()
		{
			// Each process is killed and then awaited, so it has exited before its ini file is
			// deleted below.
			foreach (var process in processes)
			{
				process.Kill();
				process.WaitForExit();
			}
			target.Stop();
			inis.ForEach(File.Delete);
		}

		/// <summary>
		/// Binding port 0 lets the OS choose an unused port. The port is read from the local
		/// endpoint and then released for the caller to use.
		/// </summary>
		static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		void Start(string mode, int serverPort, int toPort, int listenPort)
		{
			var ini = Path.GetTempFileName();
			inis.Add(ini);
			File.WriteAllText(ini, "[Config]\nserverAddr=127.0.0.1\nserverPort=" + serverPort + "\ntoAddr=127.0.0.1\ntoPort=" + toPort
				+ "\nlistenPort=" + listenPort + "\nconnectRetryInterval=200\n");
			var exe = typeof(Config).Assembly.Location;
			processes.Add(Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + mode + " \"" + ini + "\"") { UseShellExecute = false }));
		}

		/// <summary>Starts a server tunnelling to toPort and a client linked to linkPort; returns the client's local port.</summary>
		int StartTunnel(int serverPort, int linkPort, int toPort)
		{
			var listenPort = FreePort();
			// The client's serverPort is linkPort, which is either the server's own port or a
			// relay placed in front of it.
			Start("server", serverPort, toPort, 0);
			Start("client", linkPort, 0, listenPort);
			return listenPort;
		}

		int TargetPort => ((IPEndPoint)target.LocalEndpoint).Port;

		static Socket ConnectLocal(int port)
		{
			// Retries every 200 ms while the started process opens its port. The first 100
			// failures are caught, about 20 seconds, and the 101st failure propagates.
			for (var i = 0; ; i++)
			{
				try
				{
					var sock = new TcpClient("127.0.0.1", port).Client;
					sock.ReceiveTimeout = 15000;
					return sock;
				}
				catch (SocketException) when (i < 100)
				{
					Thread.Sleep(200);
				}
			}
		}

		Socket AcceptTarget()
		{
			// Waiting on the async accept bounds how long a test can hang when no connection
			// arrives.
			var accept = target.AcceptSocketAsync();
			Assert.True(accept.Wait(15000), "no connection reached the target");
			accept.Result.ReceiveTimeout = 15000;
			return accept.Result;
		}

		static void Send(Socket sock, string text)
		{
			sock.Send(Encoding.ASCII.GetBytes(text));
		}

		static void Expect(Socket sock, string text)
		{
			var buf = new byte[text.Length];
			// TCP may split the text, so receives loop until the full length arrives. A zero read
			// means the peer closed early and fails the test.
			for (var offset = 0; offset < buf.Length; )
			{
				var size = sock.Receive(buf, offset, buf.Length - offset, SocketFlags.None);
				Assert.NotEqual(0, size);
				offset += size;
			}
			Assert.Equal(text, Encoding.ASCII.GetString(buf));
		}

		static void AssertClosed(Socket sock)
		{
			// A clean close reads 0 bytes. A reset is accepted too, since both mean the tunnel
			// closed the connection.
			try
			{
				Assert.Equal(0, sock.Receive(new byte[1]));
			}
			catch (SocketException e)
			{
				Assert.Equal(SocketError.ConnectionReset, e.SocketErrorCode);
			}
		}

		[Fact]
		public void TunnelCarriesTwoConnectionsAndTheirCloses()
		{
			var serverPort = FreePort();
			// Linking the client straight to serverPort builds a tunnel with no relay in between.
			var localPort = StartTunnel(serverPort, serverPort, TargetPort);

			var a = ConnectLocal(localPort);
			var targetA = AcceptTarget();
			Send(a, "a1");
			Expect(targetA, "a1");

			var b = ConnectLocal(localPort);
			var targetB = AcceptTarget();
			Send(b, "b1");
			Expect(targetB, "b1");
			Send(targetA, "A1");
			Send(targetB, "B1");
			Expect(a, "A1");
			Expect(b, "B1");

			// Closes travel both ways: a local close must end the target side, and a target close
			// must end the local side.
			a.Close();
			AssertClosed(targetA);
			targetB.Close();
			AssertClosed(b);
		}

		[Fact]
		public void BytesWrittenWhileLinkIsCutArriveOnceAfterReconnect()
		{
			var serverPort = FreePort();
			using (var relay = new Relay(serverPort))
			{
				var localPort = StartTunnel(serverPort, relay.Port, TargetPort);

				var local = ConnectLocal(localPort);
				var remote = AcceptTarget();
				Send(remote, "down1");
				Expect(local, "down1");

				// Both ends send ALIVE every 5 seconds: let one acknowledge what went through.
				Thread.Sleep(7000);

				// Not yet acknowledged when the link is cut, so it is resent: the server skips it.
				Send(local, "up1");
				Expect(remote, "up1");
				// The relay drops anything sent during the cut, so up2 and down2 can only arrive
				// by being resent after reconnection. Expecting exactly these bytes also shows
				// that up1 was not delivered a second time.
				relay.Cut(() =>
				{
					Send(local, "up2");
					Send(remote, "down2");
				});

				Expect(remote, "up2");
				Expect(local, "down2");
			}
		}

		[Fact]
		public void RefusedTargetClosesLocalConnection()
		{
			var serverPort = FreePort();
			var localPort = StartTunnel(serverPort, serverPort, FreePort());

			// The target port was released, so the server's connect is refused and the local
			// socket must be closed.
			AssertClosed(ConnectLocal(localPort));
		}

		[Fact]
		public void MessageFramesRoundTripAndShortOnesAreRejected()
		{
			var sender = new NetworkStream(ConnectLocal(TargetPort));
			var receiver = new NetworkStream(AcceptTarget());
			var buf = new byte[1024];

			var msg = Message.CreateMsgData(7, new byte[] { 1, 0x80, 0xff });
			// A negative value and long.MaxValue check that signed longs keep their sign and full
			// width through the frame.
			msg.longData = new long[] { -2, long.MaxValue };
			msg.WriteTo(sender, buf);
			var read = Message.ReadFrom(receiver, buf, 5000);
			Assert.Equal(msg.id, read.id);
			Assert.Equal(Message.TYPE_DATA, read.type);
			Assert.Equal(new[] { 7 }, read.intData);
			Assert.Equal(msg.longData, read.longData);
			Assert.Equal(msg.data, read.data);

			var shortMsg = Message.CreateMsgSockClose(7);
			// Relabelling a close message as SOCK_CONN makes its body too short for that type, and
			// the reader must reject it with IOException.
			shortMsg.type = Message.TYPE_SOCK_CONN;
			shortMsg.WriteTo(sender, buf);
			Assert.Throws<IOException>(() => Message.ReadFrom(receiver, buf, 5000));
		}

		/// <summary>
		/// Forwards each link to the server; Cut drops what crosses it, then closes the links.
		/// </summary>
		class Relay : IDisposable
		{
			readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			readonly List<Socket> socks = new List<Socket>();
			readonly int toPort;
			/// <summary>
			/// Cut sets this flag on the test thread and every pipe thread reads it, so volatile
			/// makes the change visible to each thread.
			/// </summary>
			volatile bool dropping;

			internal Relay(int toPort)
			{
				this.toPort = toPort;
				listener.Start();
				new Thread(AcceptLoop) { IsBackground = true }.Start();
			}

			internal int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

			void AcceptLoop()
			{
				while (true)
				{
					Socket from;
					try
					{
						from = listener.AcceptSocket();
					}
					catch (Exception)
					{
						return; // stopped
					}
					try
					{
						var to = new TcpClient("127.0.0.1", toPort).Client;
						lock (socks)
						{
							socks.Add(from);
							socks.Add(to);
						}
						// One thread runs each direction, and both sockets were recorded first so
						// that Cut can close them.
						Pipe(from, to);
						Pipe(to, from);
					}
					catch (SocketException)
					{
						from.Close(); // the server is not up yet
					}
				}
			}

			void Pipe(Socket from, Socket to)
			{
				new Thread(() =>
				{
					var buf = new byte[4096];
					try
					{
						int size;
						while ((size = from.Receive(buf)) > 0)
						{
							// While dropping, received bytes are read and discarded, so the
							// sender's writes succeed but never arrive.
							if (!dropping) to.Send(buf, size, SocketFlags.None);
						}
						// The end of stream is passed on as a half-close, so a one-way close stays
						// visible to the other side.
						to.Shutdown(SocketShutdown.Send);
					}
					catch (Exception)
					{
						// closed by Cut
					}
				}) { IsBackground = true }.Start();
			}

			internal void Cut(Action whileCut)
			{
				dropping = true;
				whileCut();
				// The pause lets bytes written in whileCut be read and dropped before the sockets
				// close.
				Thread.Sleep(1000);
				lock (socks)
				{
					// Closing both sides of every link makes the client and server see the link
					// fail. Links accepted after the cut are forwarded normally again.
					socks.ForEach(sock => sock.Close());
					socks.Clear();
				}
				dropping = false;
			}

			public void Dispose()
			{
				listener.Stop();
				// The listener is stopped first, so the empty cut then closes every link still
				// open without new ones arriving.
				Cut(() => { });
			}
		}
	}
}
