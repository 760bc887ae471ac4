/*
 * Copies a sequence into a private array, exposes it read-only, and defines equality and hashing
 * by element order, so records holding one compare by contents.
 */
namespace TorsaTec.Career;

/// <summary>A value-equal read-only wrapper over a fixed collection, so a
/// record holding one still compares by value.</summary>
public sealed class ValueList<T> :
    IReadOnlyList<T>,
    IEquatable<ValueList<T>>
{
    private readonly T[] _items;

    /// <summary>
    /// ToArray takes a snapshot, so later changes to the source sequence are not seen.
    /// </summary>
    public ValueList(IEnumerable<T> items) => _items = items.ToArray();

    public T this[int index] => _items[index];
    public int Count => _items.Length;

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Elements are compared in order with default equality, so [1,2] differs from [2,1].
    /// </summary>
    public bool Equals(ValueList<T>? other) =>
        other != null && _items.SequenceEqual(other._items);

    public override bool Equals(object? obj) => obj is ValueList<T> other && Equals(other);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        // Adding items in order keeps the hash consistent with the order-sensitive Equals.
        foreach (var item in _items) hash.Add(item);
        return hash.ToHashCode();
    }

    public override string ToString() => "[" + string.Join(", ", _items) + "]";

    public static readonly ValueList<T> Empty = new(Array.Empty<T>());
}
