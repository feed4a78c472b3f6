/*
 * Serializes asynchronous writes. Enqueue stores each write with a completion source and starts a
 * single pump when none is running and the queue is not held. The pump dequeues under the lock,
 * awaits each write outside it, and completes the caller's task with the result or exception. Hold
 * stops the pump after its current write, and Release restarts it when writes are waiting.
 */
namespace Valvaren.Client.Windows;

/// <summary>
/// Runs queued writes one after another, in order. Writes queued while held wait for
/// <see cref="Release"/>; <see cref="Count"/> is the writes not yet done.
/// </summary>
internal sealed class MochaPendingWriteQueue
{
    private readonly object _gate = new();
    private readonly Queue<(Func<Task> Write, TaskCompletionSource Done)> _queue = new();
    private int _count;
    private bool _held;
    private bool _pumping;

    public int Count => Volatile.Read(ref _count);

    public void Hold()
    {
        lock (_gate)
        {
            _held = true;
        }
    }

    public Task Enqueue(Func<Task> write)
    {
        // Continuations run asynchronously, so a caller awaiting this task does not run inside the
        // pump loop.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            _queue.Enqueue((write, done));
            Interlocked.Increment(ref _count);
            if (_held || _pumping)
            {
                return done.Task;
            }

            _pumping = true;
        }

        // Started outside the lock; the _pumping flag set above keeps a second pump from starting
        // meanwhile.
        _ = PumpAsync();
        return done.Task;
    }

    public void Release()
    {
        lock (_gate)
        {
            _held = false;
            if (_pumping || _queue.Count == 0)
            {
                return;
            }

            _pumping = true;
        }

        _ = PumpAsync();
    }

    private async Task PumpAsync()
    {
        while (true)
        {
            (Func<Task> Write, TaskCompletionSource Done) item;
            lock (_gate)
            {
                if (_held || _queue.Count == 0)
                {
                    _pumping = false;
                    return;
                }

                item = _queue.Dequeue();
            }

            try
            {
                await item.Write();
                item.Done.SetResult();
            }
            catch (Exception ex)
            {
                item.Done.SetException(ex);
            }
            finally
            {
                // Decremented only after the write finishes, so Count includes the write in
                // progress.
                Interlocked.Decrement(ref _count);
            }
        }
    }
}
