using System.IO;
using Google.Protobuf;
using MirNext.Protocol;

namespace MirNext;

/// <summary>
/// The wire framing: a 4-byte big-endian length, then that many bytes of a serialized Envelope
/// {type, payload}. Stateless, so the main thread may write while the net thread reads.
/// </summary>
public static class FrameCodec
{
	private const int MaxFrame = 16 * 1024 * 1024;

	/// <summary>The whole frame, length prefix included, ready for one Write.</summary>
	public static byte[] EncodeFrame(IMessage message, MsgType type)
	{
		var envelope = new Envelope { Type = type, Payload = message.ToByteString() };
		byte[] body = envelope.ToByteArray();
		int size = body.Length;
		byte[] frame = new byte[4 + size];
		frame[0] = (byte)(size >> 24);
		frame[1] = (byte)(size >> 16);
		frame[2] = (byte)(size >> 8);
		frame[3] = (byte)size;
		body.CopyTo(frame, 4);
		return frame;
	}

	/// <summary>Blocks until a whole frame has arrived; throws when the stream ends.</summary>
	public static Envelope ReadEnvelope(Stream stream)
	{
		byte[] head = ReadExactly(stream, 4);
		int size = head[0] << 24 | head[1] << 16 | head[2] << 8 | head[3];
		if (size < 0 || size > MaxFrame) throw new InvalidDataException($"Frame of {size} bytes is too large.");
		return Envelope.Parser.ParseFrom(ReadExactly(stream, size));
	}

	private static byte[] ReadExactly(Stream stream, int count)
	{
		byte[] buffer = new byte[count];
		for (int got = 0; got < count;)
		{
			int read = stream.Read(buffer, got, count - got);
			if (read <= 0) throw new EndOfStreamException("Server closed the connection.");
			got += read;
		}
		return buffer;
	}
}
