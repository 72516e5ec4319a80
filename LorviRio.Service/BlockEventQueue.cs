/*
 * Concurrent FIFO that carries BlockEvent notifications from AppBlocker and BlockPageServer to
 * whatever code calls TryDequeue.
 */
using System.Collections.Concurrent;
using LorviRio.Core.Contracts;

namespace LorviRio.Service;

public sealed class BlockEventQueue
{
    private readonly ConcurrentQueue<BlockEvent> _q = new();
    public void Enqueue(BlockEvent e) => _q.Enqueue(e);
    public bool TryDequeue(out BlockEvent e) => _q.TryDequeue(out e!);
}
