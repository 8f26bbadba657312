/*
 * Wraps an array or a List<T> behind the non-generic IList, IReadOnlyList<T> and IList<T>, all
 * implemented explicitly, so members are reachable only through an interface reference. Reads,
 * counts, searches, copying and enumeration pass straight to the wrapped collection, which the
 * constructor keeps by reference, so later changes to it show through the view. Every member that
 * would add, remove, insert, clear or assign throws NotSupportedException.
 */
using System.Collections;
using System.Collections.Generic;

// Read-only collection wrappers.
internal sealed class ReadOnlyArrayView<T>(T[] items) : IList, IReadOnlyList<T>, IList<T>
{
	IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable)items).GetEnumerator();
	int ICollection.Count => items.Length;
	bool ICollection.IsSynchronized => false;
	/// <summary>
	/// Locks taken on SyncRoot lock the wrapper object, not the wrapped array.
	/// </summary>
	object ICollection.SyncRoot => this;
	void ICollection.CopyTo(System.Array array, int index) => ((ICollection)items).CopyTo(array, index);
	object IList.this[int index] { get => items[index]; set => throw new System.NotSupportedException(); }
	bool IList.IsFixedSize => true;
	bool IList.IsReadOnly => true;
	int IList.Add(object value) => throw new System.NotSupportedException();
	void IList.Clear() => throw new System.NotSupportedException();
	/// <summary>
	/// Object searches use the array's own IList implementation, so its matching rules apply.
	/// </summary>
	bool IList.Contains(object value) => ((IList)items).Contains(value);
	int IList.IndexOf(object value) => ((IList)items).IndexOf(value);
	void IList.Insert(int index, object value) => throw new System.NotSupportedException();
	void IList.Remove(object value) => throw new System.NotSupportedException();
	void IList.RemoveAt(int index) => throw new System.NotSupportedException();
	IEnumerator<T> IEnumerable<T>.GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
	int IReadOnlyCollection<T>.Count => items.Length;
	/// <summary>
	/// Indexing goes straight to the array, so an out-of-range index throws
	/// IndexOutOfRangeException.
	/// </summary>
	T IReadOnlyList<T>.this[int index] => items[index];
	int ICollection<T>.Count => items.Length;
	bool ICollection<T>.IsReadOnly => true;
	void ICollection<T>.Add(T item) => throw new System.NotSupportedException();
	void ICollection<T>.Clear() => throw new System.NotSupportedException();
	bool ICollection<T>.Contains(T item) => ((ICollection<T>)items).Contains(item);
	void ICollection<T>.CopyTo(T[] array, int arrayIndex) => ((ICollection<T>)items).CopyTo(array, arrayIndex);
	/// <summary>
	/// Remove throws rather than returning false, even when the item is absent.
	/// </summary>
	bool ICollection<T>.Remove(T item) => throw new System.NotSupportedException();
	/// <summary>
	/// The getter reads through; only assignment is refused.
	/// </summary>
	T IList<T>.this[int index] { get => items[index]; set => throw new System.NotSupportedException(); }
	int IList<T>.IndexOf(T item) => ((IList<T>)items).IndexOf(item);
	void IList<T>.Insert(int index, T item) => throw new System.NotSupportedException();
	void IList<T>.RemoveAt(int index) => throw new System.NotSupportedException();
}

/// <summary>
/// The same wrapper over a List&lt;T&gt;; Count is read on each call, so it follows the list's
/// current size.
/// </summary>
internal sealed class ReadOnlyListView<T>(List<T> items) : IList, IReadOnlyList<T>, IList<T>
{
	IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable)items).GetEnumerator();
	int ICollection.Count => items.Count;
	bool ICollection.IsSynchronized => false;
	object ICollection.SyncRoot => this;
	void ICollection.CopyTo(System.Array array, int index) => ((ICollection)items).CopyTo(array, index);
	object IList.this[int index] { get => items[index]; set => throw new System.NotSupportedException(); }
	/// <summary>
	/// Fixed size describes only this view; the wrapped list can still grow or shrink through its
	/// own reference.
	/// </summary>
	bool IList.IsFixedSize => true;
	bool IList.IsReadOnly => true;
	int IList.Add(object value) => throw new System.NotSupportedException();
	void IList.Clear() => throw new System.NotSupportedException();
	bool IList.Contains(object value) => ((IList)items).Contains(value);
	int IList.IndexOf(object value) => ((IList)items).IndexOf(value);
	void IList.Insert(int index, object value) => throw new System.NotSupportedException();
	void IList.Remove(object value) => throw new System.NotSupportedException();
	void IList.RemoveAt(int index) => throw new System.NotSupportedException();
	IEnumerator<T> IEnumerable<T>.GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
	int IReadOnlyCollection<T>.Count => items.Count;
	/// <summary>
	/// List indexing throws ArgumentOutOfRangeException on a bad index, unlike the array view.
	/// </summary>
	T IReadOnlyList<T>.this[int index] => items[index];
	int ICollection<T>.Count => items.Count;
	bool ICollection<T>.IsReadOnly => true;
	void ICollection<T>.Add(T item) => throw new System.NotSupportedException();
	void ICollection<T>.Clear() => throw new System.NotSupportedException();
	/// <summary>
	/// Generic searches call List&lt;T&gt; methods directly, which use the default equality
	/// comparer.
	/// </summary>
	bool ICollection<T>.Contains(T item) => items.Contains(item);
	void ICollection<T>.CopyTo(T[] array, int arrayIndex) => items.CopyTo(array, arrayIndex);
	bool ICollection<T>.Remove(T item) => throw new System.NotSupportedException();
	T IList<T>.this[int index] { get => items[index]; set => throw new System.NotSupportedException(); }
	int IList<T>.IndexOf(T item) => items.IndexOf(item);
	void IList<T>.Insert(int index, T item) => throw new System.NotSupportedException();
	/// <summary>
	/// As in the array view, RemoveAt throws for any index, valid or not.
	/// </summary>
	void IList<T>.RemoveAt(int index) => throw new System.NotSupportedException();
}
