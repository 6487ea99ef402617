/*
 * Builds a two-frame art library file with BinaryWriter, opens it through MirLib and checks that
 * the frames, opaque box, presentation tint, action strip and note read back, and that an unknown
 * name opens as null.
 */
using System;
using System.IO;
using MirNext;
using Xunit;

/// <summary>The art library under the install root's art/ folder.</summary>
public class ArtTests
{
	[Fact]
	public void LibraryFramesAndStripsReadBackAndAMissingFileIsNone()
	{
		using var game = new Game();
		game.Launch();
		string name = $"Test/{Guid.NewGuid():N}.mir";
		string file = Path.Combine(game.Root, "art", name);
		Directory.CreateDirectory(Path.GetDirectoryName(file)!);
		using (var w = new BinaryWriter(File.Create(file)))
		{
			w.Write("MNA1".ToCharArray());
			w.Write(1);
			// TryAction(9) reads these four back as start, count, skip and interval.
			foreach (int v in new[] { 9, 80, 6, 4, 120 }) w.Write(v);
			w.Write(2);
			foreach (int v in new[] { 4, 3, -10, -20, 0, 0, 0, 0, -1 }) w.Write(v);
			w.Write("note");
			// Four bytes a pixel for the 4 by 3 frame; only (1,1) and (2,2) get 255 as their
			// fourth byte, which gives the opaque box at 1,1 sized 2 by 2.
			var px = new byte[4 * 3 * 4];
			px[(1 * 4 + 1) * 4] = 200;
			px[(1 * 4 + 1) * 4 + 3] = 255;
			px[(2 * 4 + 2) * 4 + 3] = 255;
			w.Write(px);
			// The second frame is zero-sized, so Frame(1) gives null.
			foreach (int v in new[] { 0, 0, 0, 0, 0, 0, 0, 0, -1 }) w.Write(v);
			w.Write("");
		}
		var lib = MirLib.Open(name)!;
		Assert.Equal(2, lib.Count);
		var f = lib.Frame(0)!;
		Assert.Equal((4, 3, -10, -20), (f.Width, f.Height, f.X, f.Y));
		Assert.Equal((1, 1, 2, 2), (f.OpaqueX, f.OpaqueY, f.OpaqueW, f.OpaqueH));
		Assert.Equal(4, f.Texture!.GetImage().GetWidth());
		// The presentation frame tints the clear pixel beside the art like the art, still clear.
		var edge = lib.Presentation(0)!.Texture!.GetImage().GetPixel(1, 0);
		Assert.Equal((200 / 255f, 0f), (edge.R, edge.A));
		Assert.True(lib.TryAction(9, out var s));
		Assert.Equal((80, 6, 4, 120), (s.Start, s.Count, s.Skip, s.Interval));
		Assert.False(lib.TryAction(1, out _));
		Assert.Null(lib.Frame(1));
		Assert.Equal("note", lib.DescribeIndex(0));
		Assert.Contains(name, MirLib.Libraries());
		Assert.Null(MirLib.Open($"Test/{Guid.NewGuid():N}.mir"));
	}
}
