/*
 * Keeps payloads in least-recently-used order under a byte budget. The linked list holds recency,
 * newest first, and the dictionary maps each key to its node. The optional release callback runs
 * whenever an entry is replaced, evicted or cleared.
 */
namespace Valnenia.Fenrinor.Pdf;

public sealed class TileCache<T>(long capacityBytes, Action<T>? release = null)
{
    private readonly LinkedList<Entry> _order = new();
    private readonly Dictionary<TileKey, LinkedListNode<Entry>> _map = new();
    private readonly Action<T>? _release = release;

    /// <summary>
    /// Changing Capacity evicts nothing until the next Put.
    /// </summary>
    public long Capacity { get; set; } = capacityBytes;
    public long Used { get; private set; }
    public int Count => _map.Count;

    /// <summary>
    /// A hit moves the entry to the front, so it is evicted last.
    /// </summary>
    public bool TryGet(TileKey key, out T? value)
    {
        if (_map.TryGetValue(key, out var node))
        {
            _order.Remove(node);
            _order.AddFirst(node);
            value = node.Value.Payload;
            return true;
        }
        value = default;
        return false;
    }

    public IEnumerable<TileKey> Keys => _map.Keys;

    /// <summary>
    /// A replaced entry is released before the new one goes in. Trim then evicts from the back, so
    /// with capacity 100 and 80 used, putting 30 bytes evicts the oldest entries until Used is 100
    /// or less. An entry larger than Capacity is evicted and released at once.
    /// </summary>
    public void Put(TileKey key, T value, int bytes)
    {
        if (bytes < 0) throw new ArgumentOutOfRangeException(nameof(bytes));
        if (_map.TryGetValue(key, out var old))
        {
            Used -= old.Value.Bytes;
            _release?.Invoke(old.Value.Payload);
            _order.Remove(old);
            _map.Remove(key);
        }
        var node = new LinkedListNode<Entry>(new Entry(key, value, bytes));
        _order.AddFirst(node);
        _map[key] = node;
        Used += bytes;
        Trim();
    }

    public void Clear()
    {
        foreach (var entry in _order) _release?.Invoke(entry.Payload);
        _order.Clear();
        _map.Clear();
        Used = 0;
    }

    private void Trim()
    {
        while (Used > Capacity)
        {
            var node = _order.Last;
            if (node is null) break;
            _order.RemoveLast();
            _map.Remove(node.Value.Key);
            Used -= node.Value.Bytes;
            _release?.Invoke(node.Value.Payload);
        }
    }

    private readonly record struct Entry(TileKey Key, T Payload, int Bytes);
}
