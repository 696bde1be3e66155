namespace SoltaTia.Platform;

/// <summary>A kurzor állapota: pozíció és láthatóság.</summary>
public readonly record struct CursorState(int X, int Y, bool Visible);

/// <summary>Egy rögzített képkocka: a csomag, az asztal neve és a kurzor állapota.</summary>
public sealed record FrameResult(byte[]? Packet, string Desktop, CursorState Cursor);
