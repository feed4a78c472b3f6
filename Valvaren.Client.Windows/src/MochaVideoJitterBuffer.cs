namespace Valvaren.Client.Windows;

internal sealed record MochaBufferedVideoFrame<TFrame>(TFrame Frame);

// Small ordering buffer for received video frames, on the model of MochaAudioJitterBuffer, but a
// frame in order is released at once (no priming: a late picture is worse than a lost one).
// Frames behind a hole are held briefly; the hole is skipped once three frames or 200 ms of
// presentation time are held, or at once when a key frame is held, since a key frame does not
// depend on the missing frames. No frame ever waits for a key frame: JPEG frames never are one.
// The frames arrive already decoded, and only the UI thread uses the buffer.
internal sealed class MochaVideoJitterBuffer<TFrame>
{
    private const int MaxHeldFrames = 3;
    private const int MaxHeldSpanMs = 200;

    private readonly SortedDictionary<int, (int PresentationTimestampMs, bool IsKeyFrame, TFrame Frame)> _frames = new();
    private int? _nextSequenceNumber;

    public IReadOnlyList<MochaBufferedVideoFrame<TFrame>> Enqueue(int sequenceNumber, int presentationTimestampMs, bool isKeyFrame, TFrame frame)
    {
        _nextSequenceNumber ??= sequenceNumber;

        // Late frames and duplicates are dropped.
        if (sequenceNumber < _nextSequenceNumber.Value || _frames.ContainsKey(sequenceNumber))
        {
            return Array.Empty<MochaBufferedVideoFrame<TFrame>>();
        }

        _frames[sequenceNumber] = (presentationTimestampMs, isKeyFrame, frame);
        var ready = new List<MochaBufferedVideoFrame<TFrame>>();
        while (true)
        {
            Drain(ready);
            if (_frames.Count == 0)
            {
                return ready;
            }

            var held = _frames.Values;
            var spanMs = held.Max(f => f.PresentationTimestampMs) - held.Min(f => f.PresentationTimestampMs);
            if (_frames.Count < MaxHeldFrames && spanMs < MaxHeldSpanMs && !held.Any(f => f.IsKeyFrame))
            {
                return ready;
            }

            _nextSequenceNumber = _frames.Keys.First();
        }
    }

    public void Reset()
    {
        _frames.Clear();
        _nextSequenceNumber = null;
    }

    private void Drain(List<MochaBufferedVideoFrame<TFrame>> ready)
    {
        while (_nextSequenceNumber is int next && _frames.Remove(next, out var held))
        {
            ready.Add(new MochaBufferedVideoFrame<TFrame>(held.Frame));
            _nextSequenceNumber = next + 1;
        }
    }
}
