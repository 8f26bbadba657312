using System.Buffers.Binary;

namespace OpenSWR.Data;

/// <summary>A run of indexed pixel values at a position.</summary>
public readonly record struct SpriteRun(int X, int Y, byte[] Values);
