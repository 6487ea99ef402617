// Stand-in for the Godot engine: the typed Godot array (a plain list here).
using System.Collections;
using System.Collections.Generic;

namespace Godot.Collections;

public sealed class Array<T> : IEnumerable<T>
{
	private readonly List<T> items;

	public Array() { items = new(); }
	public Array(IEnumerable<T> collection) { items = new(collection); }

	public void Add(T item) => items.Add(item);
	public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
