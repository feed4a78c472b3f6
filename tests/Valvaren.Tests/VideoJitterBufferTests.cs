/*
 * Tests a generic video jitter buffer that holds int payloads. Each Enqueue call takes a sequence
 * number, a presentation time in milliseconds, a key-frame flag and the frame, and returns the
 * frames it now releases in sequence order.
 */
using Valvaren.Client.Windows;

namespace Valvaren.Tests;

public class VideoJitterBufferTests
{
    /// <summary>
    /// Keeps only the payloads, so each assertion compares plain ints.
    /// </summary>
    private static int[] Released(IReadOnlyList<MochaBufferedVideoFrame<int>> frames) => frames.Select(f => f.Frame).ToArray();

    [Fact]
    public void ReleasesInOrderPutsALateFrameInPlaceAndDropsStaleOnes()
    {
        var buffer = new MochaVideoJitterBuffer<int>();
        Assert.Equal([1], Released(buffer.Enqueue(1, 0, false, 1)));
        // Frame 3 is held because 2 has not arrived.
        Assert.Empty(buffer.Enqueue(3, 132, false, 3));
        Assert.Equal([2, 3], Released(buffer.Enqueue(2, 66, false, 2)));
        // Frame 2 a second time is stale and is dropped.
        Assert.Empty(buffer.Enqueue(2, 66, false, 2));
        buffer.Reset();
        // After Reset, 9 is taken as a new start rather than as a gap.
        Assert.Equal([9], Released(buffer.Enqueue(9, 0, false, 9)));
    }

    [Fact]
    public void JpegFramesBehindALostFrameGoOutWithoutAnyKeyFrame()
    {
        var buffer = new MochaVideoJitterBuffer<int>();
        buffer.Enqueue(1, 0, false, 1);
        Assert.Empty(buffer.Enqueue(3, 132, false, 3));
        Assert.Empty(buffer.Enqueue(4, 198, false, 4));
        // Frame 2 never arrives; the third frame waiting behind the hole releases all three,
        // although only 132 ms separate 3 and 5.
        Assert.Equal([3, 4, 5], Released(buffer.Enqueue(5, 264, false, 5)));

        // 200 ms of presentation time held behind a hole also releases it.
        Assert.Empty(buffer.Enqueue(7, 400, false, 7));
        // 600 - 400 = 200 ms, so the hole left by 6 is skipped.
        Assert.Equal([7, 8], Released(buffer.Enqueue(8, 600, false, 8)));

        // A VP8 key frame behind a hole goes out at once.
        Assert.Equal([10], Released(buffer.Enqueue(10, 666, true, 10)));
    }
}
