using System.Buffers.Binary;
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
	/// <summary>The whole frame, length prefix included, ready for one Write.</summary>
	public static byte[] EncodeFrame(IMessage message, MsgType type)
	{
		var envelope = new Envelope { Type = type, Payload = message.ToByteString() };
		byte[] body = envelope.ToByteArray();
		byte[] frame = new byte[4 + body.Length];
		BinaryPrimitives.WriteInt32BigEndian(frame, body.Length);
		body.CopyTo(frame, 4);
		return frame;
	}

	/// <summary>Blocks until a whole frame has arrived; throws when the stream ends.</summary>
	public static Envelope ReadEnvelope(Stream stream)
	{
		int size = BinaryPrimitives.ReadInt32BigEndian(ReadExactly(stream, 4));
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
