using System.Diagnostics;
using System.Net.Sockets;
using Valvaren.Protocol;

namespace Valvaren.Client.Windows;

/// <summary>
/// One media channel ("audio" or "video") of a conversation over the UDP media relay
/// (<see cref="MochaUdpMediaProtocol"/>). Events fire on the receive thread.
/// </summary>
internal sealed class MochaUdpMediaRelayConnection
{
    private readonly MochaPendingWriteQueue _writes = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly MochaUdpMediaFragmentAssembler _fragments = new();
    private UdpClient? _udp;
    private int _lastSequenceNumber;
    private volatile bool _closed;

    /// <summary>
    /// A connection that replaces a dropped one of its channel goes on with that one's sequence
    /// numbers, since the other side drops anything below the number it expects.
    /// </summary>
    public MochaUdpMediaRelayConnection(MochaUdpMediaRelayConnection? replaced = null)
        => _lastSequenceNumber = replaced?._lastSequenceNumber ?? 0;

    public int PendingWriteCount => _writes.Count;

    public event Action<MochaUdpReceivedMediaPacket>? MediaPacketReceived;

    public event Action? VideoKeyFrameRequested;

    public event EventHandler? Disconnected;

    /// <summary>
    /// Takes what <see cref="MochaServiceConnection.TryGetStoredSessionAuthentication"/> gives: the
    /// challenge is the user id and the proof the media ticket. Throws when the relay refuses or
    /// does not answer. Payloads sent from here on wait for <see cref="FlushPending"/>.
    /// </summary>
    public async Task ConnectAndAuthenticateAsync(string host, int port, string sessionId, string challenge, string proof, string mediaChannel)
    {
        _writes.Hold();
        _udp = new UdpClient();
        _udp.Connect(host, port);
        var request = MochaUdpMediaProtocol.CreateAuthRequest(challenge, sessionId, proof, mediaChannel);
        // A datagram may be lost, so the request is sent again each second a few times.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            await _udp.SendAsync(request);
            using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(1));
            try
            {
                while (true)
                {
                    var received = await _udp.ReceiveAsync(wait.Token);
                    if (MochaUdpMediaProtocol.TryParseAuthResponse(received.Buffer, out var response))
                    {
                        if (!response!.Accepted)
                        {
                            throw new InvalidOperationException($"The media relay refused the {mediaChannel} connection ({response.Error}).");
                        }

                        _ = Task.Run(ReceiveLoopAsync);
                        return;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        throw new TimeoutException("The media relay did not answer.");
    }

    public void FlushPending() => _writes.Release();

    /// <summary>
    /// The sequence number counts whole payloads, one per audio frame, since the audio jitter
    /// buffer reads a gap as lost frames; each payload goes out in fragments of at most
    /// <see cref="MochaUdpMediaProtocol.RecommendedMediaFragmentPayloadBytes"/>.
    /// </summary>
    public Task SendPayloadAsync(string cmd, byte[] payload, CancellationToken ct = default, bool isKeyFrame = false)
    {
        var sequenceNumber = Interlocked.Increment(ref _lastSequenceNumber);
        var timestampMs = (int)_clock.ElapsedMilliseconds;
        var parts = MochaUdpMediaFragmentAssembler.Split(payload);
        return _writes.Enqueue(async () =>
        {
            for (var index = 0; index < parts.Count; index++)
            {
                var fragment = MochaUdpMediaProtocol.CreateClientMediaFragment(
                    cmd, sequenceNumber, timestampMs, isKeyFrame, index, parts.Count, parts[index].Span);
                await _udp!.SendAsync(fragment, ct);
            }
        });
    }

    public async Task RequestVideoKeyFrameAsync()
        => await _udp!.SendAsync(MochaUdpMediaProtocol.CreateVideoKeyFrameRequest());

    public void Close()
    {
        _closed = true;
        _udp?.Dispose();
        _writes.Release();
    }

    private async Task ReceiveLoopAsync()
    {
        while (true)
        {
            UdpReceiveResult received;
            try
            {
                received = await _udp!.ReceiveAsync();
            }
            catch (Exception)
            {
                // Also reached when the relay's port answers "unreachable".
                if (!_closed)
                {
                    Disconnected?.Invoke(this, EventArgs.Empty);
                }

                return;
            }

            if (MochaUdpMediaProtocol.TryParseVideoKeyFrameRequest(received.Buffer, out _))
            {
                VideoKeyFrameRequested?.Invoke();
            }
            else if (MochaUdpMediaProtocol.TryParseMediaFragment(received.Buffer, out var fragment) &&
                     _fragments.Add(fragment!.SenderUserId, fragment) is { } payload)
            {
                MediaPacketReceived?.Invoke(new MochaUdpReceivedMediaPacket(
                    fragment!.Cmd, fragment.SenderUserId, payload, fragment.SequenceNumber, fragment.PresentationTimestampMs, fragment.IsKeyFrame));
            }
        }
    }
}
