using System.Threading.Channels;

namespace TALNENIX.Monitor;

/// <summary>
/// Bounded, drop-on-overflow event queue backed by <see cref="Channel{TalnenixEvent}"/>: enqueue never
/// blocks the caller and never grows memory without bound; when the queue is full the event is
/// dropped and <see cref="TryEnqueue"/> returns <c>false</c>. An <see cref="Interlocked"/> counter
/// on top of the channel keeps <see cref="Count"/> exact.
/// </summary>
internal sealed class EventQueue
{
    private readonly Channel<TalnenixEvent> _channel;
    private readonly int _capacity;
    private int _count;

    public EventQueue(int capacity)
    {
        _capacity = Math.Max(1, capacity);
        // DropWrite drops the incoming item when full instead of blocking the writer.
        _channel = Channel.CreateBounded<TalnenixEvent>(new BoundedChannelOptions(_capacity)
        {
            FullMode = BoundedChannelFullMode.DropWrite,
            SingleReader = true,
            SingleWriter = false,
        });
    }

    public int Count => Volatile.Read(in _count);
    /// <summary>
    /// This is only a snapshot; a concurrent enqueue can fill the queue right after it returns
    /// true.
    /// </summary>
    public bool HasRoom => Count < _capacity;

    public bool TryEnqueue(TalnenixEvent e)
    {
        // Reserve a slot first; if that overshoots capacity, undo and drop, so concurrent writers
        // cannot exceed it.
        if (Interlocked.Increment(ref _count) > _capacity)
        {
            Interlocked.Decrement(ref _count);
            return false;
        }

        // TryWrite can still fail, for example after the channel is completed, so the reservation
        // is released again.
        if (_channel.Writer.TryWrite(e))
            return true;

        Interlocked.Decrement(ref _count);
        return false;
    }

    public ValueTask<bool> WaitToReadAsync(CancellationToken cancellationToken)
        => _channel.Reader.WaitToReadAsync(cancellationToken);

    /// <summary>
    /// Takes at most max items without waiting; returns 0 when the queue is empty. The counter is
    /// decremented per item to stay in step with the channel.
    /// </summary>
    public int Drain(List<TalnenixEvent> into, int max)
    {
        var taken = 0;
        while (taken < max && _channel.Reader.TryRead(out var e))
        {
            // SingleReader is set, so only one caller may drain at a time.
            Interlocked.Decrement(ref _count);
            into.Add(e);
            taken++;
        }
        return taken;
    }
}
