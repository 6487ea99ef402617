/*
 * Checks that FrameCodec.EncodeFrame produces exact frames for a Move and an empty EnterCave. It
 * also checks that ReadEnvelope rebuilds those frames from a stream that yields at most three
 * bytes per read. Once the stream ends partway into a further frame, ReadEnvelope must throw
 * EndOfStreamException.
 */
using System.IO;
using MirNext;
using MirNext.Protocol;
using Xunit;

public class FrameCodecTests
{
	/// <summary>Hands out at most three bytes a read, as a slow socket does.</summary>
	private sealed class Trickle(byte[] data) : MemoryStream(data)
	{
		public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, System.Math.Min(count, 3));
	}

	[Fact]
	public void FramesReadBackThroughPartialReadsAndEndOfStreamThrows()
	{
		byte[] move = FrameCodec.EncodeFrame(new Move { X = 3, Y = 4 }, MsgType.Move);
		Assert.Equal(new byte[] { 0, 0, 0, 8, 0x08, 0x04, 0x12, 0x04, 0x08, 0x03, 0x10, 0x04 }, move);
		byte[] cave = FrameCodec.EncodeFrame(new EnterCave(), MsgType.EnterCave);
		Assert.Equal(new byte[] { 0, 0, 0, 2, 0x08, 0x0E }, cave);

		// The two extra bytes start a frame that the stream can never finish, so the third
		// ReadEnvelope call reaches the end of the stream.
		var stream = new Trickle([.. move, .. cave, 0, 0]);
		var first = FrameCodec.ReadEnvelope(stream);
		Assert.Equal(MsgType.Move, first.Type);
		Assert.Equal(4, Move.Parser.ParseFrom(first.Payload).Y);
		Assert.Equal(MsgType.EnterCave, FrameCodec.ReadEnvelope(stream).Type);
		Assert.Throws<EndOfStreamException>(() => FrameCodec.ReadEnvelope(stream));
	}
}
