/*
 * Drives MochaAudioJitterBuffer through Enqueue, which returns the frames it releases, and checks
 * the release order and the skipped and reordered counters, including after Reset.
 */
using Valvaren.Client.Windows;

namespace Valvaren.Tests;

public class AudioJitterBufferTests
{
    /// <summary>
    /// The one payload byte is the sequence number, so Released can read back the order of release.
    /// </summary>
    private static byte[] Frame(int n) => [(byte)n];

    private static int[] Released(IReadOnlyList<MochaBufferedAudioPacket> packets) => packets.Select(p => (int)p.Payload[0]).ToArray();

    [Fact]
    public void ReleasesInOrderAfterPrimingAndPutsReorderedFramesInPlace()
    {
        var buffer = new MochaAudioJitterBuffer();
        Assert.Empty(buffer.Enqueue(1, Frame(1)));
        // Once priming is done, 1 goes out while 3 waits for 2; then 2 and 4 release 2, 3 and 4.
        Assert.Equal([1], Released(buffer.Enqueue(3, Frame(3))));
        Assert.Equal([2, 3, 4], Released(buffer.Enqueue(2, Frame(2))).Concat(Released(buffer.Enqueue(4, Frame(4)))));
        Assert.Equal(1, buffer.ReorderedFrameCount);
    }

    [Fact]
    public void DropsLatePacketsAsSkipped()
    {
        var buffer = new MochaAudioJitterBuffer();
        buffer.Enqueue(10, Frame(10));
        buffer.Enqueue(11, Frame(11));
        // With 10 already out, 9 is late and the second 10 is a duplicate, so both are dropped and
        // both count as skipped.
        Assert.Empty(buffer.Enqueue(9, Frame(9)));
        Assert.Empty(buffer.Enqueue(10, Frame(10)));
        Assert.Equal(2, buffer.SkippedFrameCount);
    }

    [Fact]
    public void SkipsTheHoleOnceEightFramesAreHeldAndReportsItOnTheFirstReleasedPacket()
    {
        var buffer = new MochaAudioJitterBuffer();
        buffer.Enqueue(0, Frame(0));
        buffer.Enqueue(1, Frame(1));
        // Frames 2 and 3 never arrive, so 4 to 10 wait. Frame 11 makes eight held, the hole is
        // skipped, and the first released frame reports the 2 that are missing.
        for (var n = 4; n < 11; n++)
        {
            Assert.Empty(buffer.Enqueue(n, Frame(n)));
        }

        var released = buffer.Enqueue(11, Frame(11));
        Assert.Equal(Enumerable.Range(4, 8), Released(released));
        Assert.Equal([2, 0], released.Take(2).Select(p => p.MissingPacketCount));
        Assert.Equal(2, buffer.SkippedFrameCount);
    }

    [Fact]
    public void ResetStartsAgainFromTheNextFirstPacket()
    {
        var buffer = new MochaAudioJitterBuffer();
        buffer.Enqueue(50, Frame(50));
        buffer.Enqueue(49, Frame(49));
        buffer.Reset();
        Assert.Equal((0, 0), (buffer.SkippedFrameCount, buffer.ReorderedFrameCount));
        // After Reset, 3 starts afresh instead of counting as late against 50.
        Assert.Empty(buffer.Enqueue(3, Frame(3)));
        Assert.Equal([3, 4], Released(buffer.Enqueue(4, Frame(4))));
    }
}
