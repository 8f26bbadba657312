// A stand-in of the Godot API for running OpenSWR headless, written from OpenSWR's callers:
// Godot's arrays as plain lists.
namespace Godot.Collections;

public sealed class Array : List<Variant>
{
	/// <summary>Grows with nils or shrinks to the new size.</summary>
	public Error Resize(int newSize)
	{
		if (newSize < Count) RemoveRange(newSize, Count - newSize);
		while (Count < newSize) Add(default);
		return Error.Ok;
	}
}

public sealed class Array<T> : List<T>
{
	public Array() { }
	public Array(IEnumerable<T> items) : base(items) { }
}
