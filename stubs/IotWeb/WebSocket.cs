// Stand-in for IotWeb's WebSocket (the IotWeb server library, which no package registry serves).
// Own code, written from its callers (WebSocketHandler): server side of RFC 6455 over a stream,
// text frames in and out, ping/pong and close. Binary frames are read and dropped.
using System;
using System.IO;
using System.Text;

namespace IotWeb.Common.Http
{
	public delegate void WebSocketClosedHandler(WebSocket socket);

	public delegate void WebSocketDataReceivedHandler(WebSocket socket, string frame);

	public class WebSocket
	{
		private const int OP_CONTINUATION = 0x0;
		private const int OP_TEXT = 0x1;
		private const int OP_CLOSE = 0x8;
		private const int OP_PING = 0x9;
		private const int OP_PONG = 0xA;

		private readonly Stream m_stream;
		private readonly object m_writeLock = new object();
		private bool m_bClosed;

		public event WebSocketClosedHandler ConnectionClosed;

		public event WebSocketDataReceivedHandler DataReceived;

		internal WebSocket(Stream stream)
		{
			m_stream = stream;
		}

		public void Send(string message)
		{
			WriteFrame(OP_TEXT, Encoding.UTF8.GetBytes(message ?? ""));
		}

		public void Close()
		{
			if (m_bClosed)
				return;

			try
			{
				WriteFrame(OP_CLOSE, new byte[0]);
			}
			finally
			{
				Closed();
			}
		}

		private void Closed()
		{
			lock (m_writeLock)
			{
				if (m_bClosed)
					return;
				m_bClosed = true;
			}

			m_stream.Dispose();
			ConnectionClosed?.Invoke(this);
		}

		private void WriteFrame(int opcode, byte[] payload)
		{
			lock (m_writeLock)
			{
				if (m_bClosed)
					throw new IOException("The web socket is closed.");

				MemoryStream frame = new MemoryStream();
				frame.WriteByte((byte)(0x80 | opcode));
				if (payload.Length < 126)
				{
					frame.WriteByte((byte)payload.Length);
				}
				else if (payload.Length <= 0xFFFF)
				{
					frame.WriteByte(126);
					frame.WriteByte((byte)(payload.Length >> 8));
					frame.WriteByte((byte)payload.Length);
				}
				else
				{
					frame.WriteByte(127);
					for (int i = 7; i >= 0; i--)
						frame.WriteByte((byte)((long)payload.Length >> (8 * i)));
				}
				frame.Write(payload, 0, payload.Length);

				m_stream.Write(frame.GetBuffer(), 0, (int)frame.Length);
				m_stream.Flush();
			}
		}

		/// <summary>
		/// Reads frames until the peer closes or the connection drops; called by the server on the
		/// connection's own thread.
		/// </summary>
		internal void Run()
		{
			MemoryStream message = new MemoryStream();
			try
			{
				while (true)
				{
					byte[] head = ReadExactly(2);
					bool bFinal = (head[0] & 0x80) != 0;
					int opcode = head[0] & 0x0F;
					bool bMasked = (head[1] & 0x80) != 0;
					long length = head[1] & 0x7F;

					if (length == 126)
					{
						byte[] ext = ReadExactly(2);
						length = (ext[0] << 8) | ext[1];
					}
					else if (length == 127)
					{
						byte[] ext = ReadExactly(8);
						length = 0;
						for (int i = 0; i < 8; i++)
							length = (length << 8) | ext[i];
					}

					byte[] mask = bMasked ? ReadExactly(4) : null;
					byte[] payload = ReadExactly(checked((int)length));
					if (mask != null)
					{
						for (int i = 0; i < payload.Length; i++)
							payload[i] ^= mask[i % 4];
					}

					switch (opcode)
					{
						case OP_CLOSE:
							Close();
							return;

						case OP_PING:
							WriteFrame(OP_PONG, payload);
							break;

						case OP_PONG:
							break;

						default:
							if (opcode != OP_CONTINUATION)
							{
								message.SetLength(0);
								message.WriteByte((byte)opcode);
							}
							message.Write(payload, 0, payload.Length);

							if (bFinal && message.Length > 0)
							{
								byte[] data = message.ToArray();
								message.SetLength(0);
								if (data[0] == OP_TEXT)
									DataReceived?.Invoke(this, Encoding.UTF8.GetString(data, 1, data.Length - 1));
							}
							break;
					}
				}
			}
			catch (Exception)
			{
				Closed();
			}
		}

		private byte[] ReadExactly(int count)
		{
			byte[] buffer = new byte[count];
			int offset = 0;
			while (offset < count)
			{
				int read = m_stream.Read(buffer, offset, count - offset);
				if (read <= 0)
					throw new EndOfStreamException();
				offset += read;
			}
			return buffer;
		}
	}
}
