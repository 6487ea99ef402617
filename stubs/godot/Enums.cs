// Stand-in for the Godot engine: global enums and the TextServer enums.
using System;

namespace Godot;

/// <summary>
/// Only five of Godot's many error codes, kept at the engine's own values.
/// </summary>
public enum Error { Ok = 0, Failed = 1, FileNotFound = 7, FileCorrupt = 16, ParseError = 43 }

public enum HorizontalAlignment { Left = 0, Center = 1, Right = 2 }

public enum VerticalAlignment { Top = 0, Center = 1, Bottom = 2 }

public enum Side { Left = 0, Top = 1, Right = 2, Bottom = 3 }

public abstract class TextServer : RefCounted
{
	public enum AutowrapMode { WordSmart = 3 }
	public enum Direction { Auto = 0 }
	[Flags] public enum JustificationFlag { Kashida = 1, WordBound = 2 }
	public enum Orientation { Horizontal = 0 }
	public enum OverrunBehavior { TrimEllipsis = 3 }
}
