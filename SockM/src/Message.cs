/*
 * Defines the messages exchanged over the message connection and their binary frame: an 8-byte id
 * and 2-byte type, a 2-byte count followed by 4-byte ints, a 2-byte count followed by 8-byte
 * longs, and a 2-byte length followed by raw data. Factory methods give each new message the next
 * id from one counter shared by the whole process. ReadFrom parses one frame and rejects those
 * lacking the fields their type requires; WriteTo writes the same layout.
 */
using log4net;

using Ixririo.Lib;
using Ixririo.Lib.Net;
using System.Net.Sockets;
using System.Threading;

namespace SockM
{
	public class Message
	{
		public const int TYPE_INIT = 0x10;
		public const int TYPE_RECONN = 0x11;
		public const int TYPE_SOCK_CONN = 0x20;
		public const int TYPE_SOCK_CLOSE = 0x21;
		public const int TYPE_DATA = 0x31; // (20, 30) : retry
		public const int TYPE_ALIVE = 0x101;

		/// <summary>
		/// Shared by every ConnManager, so ids rise per manager but can skip values; the first id
		/// given out is 1.
		/// </summary>
		static long idNext = 0;

		public long id;
		public int type;
		public int[] intData;
		public long[] longData;
		public byte[] data;

		// common
		
		Message()
		{
		}

		Message(int type)
		{
			this.id = Interlocked.Increment(ref idNext);
			this.type = type;
		}

		// create

		internal static Message CreateMsgInit(long clientId)
		{
			var msg = new Message(TYPE_INIT);
			msg.longData = new long[] { clientId };
			return msg;
		}

		internal static Message CreateMsgReconn(long clientId)
		{
			var msg = new Message(TYPE_RECONN);
			msg.longData = new long[] { clientId };
			return msg;
		}

		internal static Message CreateMsgSockConn(int sockId, int sockPort)
		{
			var msg = new Message(TYPE_SOCK_CONN);
			msg.intData = new int[] { sockId, sockPort };
			return msg;
		}

		internal static Message CreateMsgSockClose(int sockId)
		{
			var msg = new Message(TYPE_SOCK_CLOSE);
			msg.intData = new int[] { sockId };
			return msg;
		}

		internal static Message CreateMsgData(int sockId, byte[] data)
		{
			var msg = new Message(TYPE_DATA);
			msg.intData = new int[] { sockId };
			msg.data = data;
			return msg;
		}

		internal static Message CreateMsgAlive(long msgId)
		{
			var msg = new Message(TYPE_ALIVE);
			msg.longData = new long[] { msgId };
			return msg;
		}

		// properties

		public bool IsTypeLogging()
		{
			return type == TYPE_INIT || type == TYPE_RECONN || type == TYPE_SOCK_CONN || type == TYPE_SOCK_CLOSE;
		}

		public object GetLoggingStr()
		{
			switch (type)
			{
				case TYPE_INIT:
					return type;
				case TYPE_RECONN:
					return type;
				case TYPE_SOCK_CONN:
					return type + ", " + intData[0] + ", " + intData[1];
				case TYPE_SOCK_CLOSE:
					return type + ", " + intData[0];
				default:
					return "";
			}
		}

		/// <summary>
		/// Messages of these types are buffered in msgList and resent after a reconnect until
		/// acknowledged.
		/// </summary>
		public bool IsTypeRetry()
		{
			return type == TYPE_SOCK_CONN || type == TYPE_SOCK_CLOSE || type == TYPE_DATA;
		}

		// read

		public static Message ReadFrom(NetworkStream stream, byte[] buf, int timeout)
		{
			Message msg = new Message();

			SocketUtil.ReadBytes(stream, buf, 0, 10, timeout);
			msg.id = BytesUtil.BytesToLong(buf, 0);
			msg.type = BytesUtil.BytesToUint16(buf, 8);
			
			SocketUtil.ReadBytes(stream, buf, 0, 2, timeout);
			int intCount = BytesUtil.BytesToUint16(buf, 0);
			// With the 1024-byte buffer ConnMsg passes, counts above 256 ints or 128 longs are
			// rejected; ConnMsg treats the IOException as a closed connection.
			if (intCount * 4 > buf.Length)
			{
				throw new System.IO.IOException("int count out of range : " + intCount);
			}
			if (intCount != 0)
			{
				msg.intData = new int[intCount];
				SocketUtil.ReadBytes(stream, buf, 0, intCount * 4, timeout);
				for (int i = 0; i < intCount; i++)
				{
					msg.intData[i] = BytesUtil.BytesToInt32(buf, i * 4);
				}
			}
			
			SocketUtil.ReadBytes(stream, buf, 0, 2, timeout);
			int longCount = BytesUtil.BytesToUint16(buf, 0);
			if (longCount * 8 > buf.Length)
			{
				throw new System.IO.IOException("long count out of range : " + longCount);
			}
			if (longCount != 0)
			{
				msg.longData = new long[longCount];
				SocketUtil.ReadBytes(stream, buf, 0, longCount * 8, timeout);
				for (int i = 0; i < longCount; i++)
				{
					msg.longData[i] = BytesUtil.BytesToLong(buf, i * 8);
				}
			}
			
			SocketUtil.ReadBytes(stream, buf, 0, 2, timeout);
			// Data is read into its own array, so only the 16-bit field bounds it, at most 65535
			// bytes.
			int dataLength = BytesUtil.BytesToUint16(buf, 0);
			if (dataLength != 0)
			{
				msg.data = new byte[dataLength];
				SocketUtil.ReadBytes(stream, msg.data, 0, dataLength, timeout);
			}

			if (!HasRequiredFields(msg))
			{
				throw new System.IO.IOException("malformed message : " + msg.type);
			}

			return msg;
		}

		static bool HasRequiredFields(Message msg)
		{
			switch (msg.type)
			{
				case TYPE_SOCK_CONN:
					return msg.intData != null && msg.intData.Length >= 2;
				case TYPE_SOCK_CLOSE:
					// A non-null intData always holds at least one value, because ReadFrom
					// allocates it only for a nonzero count.
					return msg.intData != null;
				case TYPE_DATA:
					return msg.intData != null && msg.data != null;
				case TYPE_INIT:
				case TYPE_RECONN:
				case TYPE_ALIVE:
					return msg.longData != null;
				default:
					// Unknown types pass; ConnManager logs and ignores them.
					return true;
			}
		}

		// write

		public void WriteTo(NetworkStream stream, byte[] buf)
		{
			BytesUtil.LongToBytes(id, buf, 0);
			BytesUtil.Uint16ToBytes(type, buf, 8);
			stream.Write(buf, 0, 10);

			int intCount = (intData == null) ? 0 : intData.Length;
			// The count and its values go out in one write, so buf needs 2 + count * 4 bytes, 10
			// for a SOCK_CONN with two ints.
			BytesUtil.Uint16ToBytes(intCount, buf, 0);
			for (int i=0; i<intCount; i++)
			{
				BytesUtil.Int32ToBytes(intData[i], buf, 2 + i * 4);
			}
			stream.Write(buf, 0, 2 + intCount * 4);

			int longCount = (longData == null) ? 0 : longData.Length;
			BytesUtil.Uint16ToBytes(longCount, buf, 0);
			for (int i=0; i<longCount; i++)
			{
				BytesUtil.LongToBytes(longData[i], buf, 2 + i * 8);
			}
			stream.Write(buf, 0, 2 + longCount * 8);

			int dataLength = (data == null) ? 0 : data.Length;
			BytesUtil.Uint16ToBytes(dataLength, buf, 0);
			stream.Write(buf, 0, 2);
			if (dataLength != 0)
			{
				stream.Write(data, 0, dataLength);
			}

			stream.Flush();
		}
	}
}
