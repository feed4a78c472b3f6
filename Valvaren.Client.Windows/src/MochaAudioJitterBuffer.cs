using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Valvaren.Protocol;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using VerticalAlignment = System.Windows.VerticalAlignment;
using WinForms = System.Windows.Forms;

namespace Valvaren.Client.Windows;

// Tiny bounded ordering buffer between raw UDP receive and playback. Ready
// frames are released immediately as soon as the next sequence is contiguous.
// Short holes are held here so one late packet can still fill them; once
// enough frames are queued behind a hole, the hole is skipped and the number
// of skipped frames is reported with the first released packet.
internal sealed class MochaAudioJitterBuffer
{
    private readonly object _gate = new();
    private readonly SortedDictionary<int, byte[]> _frames = new();
    private int? _nextSequenceNumber;
    private bool _primed;

    public int BufferedFrameCount
    {
        get
        {
            lock (_gate)
            {
                return _frames.Count;
            }
        }
    }

    public int SkippedFrameCount { get; private set; }
    public int ReorderedFrameCount { get; private set; }

    public IReadOnlyList<MochaBufferedAudioPacket> Enqueue(int sequenceNumber, byte[] packetBytes)
    {
        lock (_gate)
        {
            // The first packet seen after construction or Reset sets the starting sequence; until the
            // buffer is primed, a lower-numbered packet moves the start back to it.
            _nextSequenceNumber ??= sequenceNumber;
            if (!_primed && sequenceNumber < _nextSequenceNumber.Value)
            {
                _nextSequenceNumber = sequenceNumber;
            }

            // Anything below the next expected number arrives after its slot was played or
            // skipped, so it is dropped and counted as skipped, not reordered.
            if (sequenceNumber < _nextSequenceNumber.Value)
            {
                SkippedFrameCount++;
                return Array.Empty<MochaBufferedAudioPacket>();
            }

            // A duplicate keeps the copy already held and is not counted in either statistic.
            if (_frames.ContainsKey(sequenceNumber))
            {
                return Array.Empty<MochaBufferedAudioPacket>();
            }

            if (sequenceNumber > _nextSequenceNumber.Value)
            {
                ReorderedFrameCount++;
            }

            _frames[sequenceNumber] = packetBytes;

            if (!_primed)
            {
                // Wait for a second frame before releasing anything, so a
                // slightly late first frame can still be put in order.
                if (_frames.Count < 2)
                {
                    return Array.Empty<MochaBufferedAudioPacket>();
                }

                _primed = true;
            }

            return DrainReadyPacketsLocked();
        }
    }

    public void Reset()
    {
        lock (_gate)
        {
            _frames.Clear();
            _nextSequenceNumber = null;
            _primed = false;
            SkippedFrameCount = 0;
            ReorderedFrameCount = 0;
        }
    }

    private IReadOnlyList<MochaBufferedAudioPacket> DrainReadyPacketsLocked()
    {
        var ready = new List<MochaBufferedAudioPacket>();

        // Releases every frame that directly follows the last one played, stopping at the first
        // gap.
        while (_nextSequenceNumber is int next && _frames.TryGetValue(next, out var packetBytes))
        {
            _frames.Remove(next);
            ready.Add(new MochaBufferedAudioPacket(packetBytes, 0));
            _nextSequenceNumber = next + 1;
        }

        // Eight held frames is the skip threshold. Example: next is 10 and frames 12..19 are held,
        // so frames 10 and 11 are written off (2 skipped) and 12..19 are released.
        if (_frames.Count >= 8 &&
            _nextSequenceNumber is int missingNext)
        {
            int firstBuffered = _frames.Keys.First();
            // The first key is the smallest held number, and after the drain above it is always
            // above next, so this test only guards the subtraction.
            if (firstBuffered > missingNext)
            {
                int skippedHere = firstBuffered - missingNext;
                SkippedFrameCount += skippedHere;
                _nextSequenceNumber = firstBuffered;

                bool first = true;
                while (_nextSequenceNumber is int releaseNext && _frames.TryGetValue(releaseNext, out var packetBytes))
                {
                    _frames.Remove(releaseNext);
                    // Only the first packet after the hole carries the skipped count, so playback
                    // can conceal the gap once; the rest carry zero.
                    ready.Add(new MochaBufferedAudioPacket(packetBytes, first ? skippedHere : 0));
                    first = false;
                    _nextSequenceNumber = releaseNext + 1;
                }
            }
        }

        return ready;
    }
}
