// The stand-in's UDP media relay (MochaUdpMediaProtocol): it checks the media ticket issued on
// join for that user and session, then relays fragments and key-frame requests to the other
// participants of the same session and media channel, with the sender's id. The companions of that
// session and channel get each payload whole once its fragments are in, and a companion's payloads
// reach the UDP members in fragments as a UDP client sends them.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Valvaren.Protocol;

namespace Valvaren.StandIn;

internal sealed class MochaStandInUdpRelay(UdpClient socket, MochaStandInState state)
{
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly MochaUdpMediaFragmentAssembler _fragments = new();

    public async Task RunAsync()
    {
        while (true)
        {
            UdpReceiveResult received;
            try
            {
                received = await socket.ReceiveAsync();
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (SocketException)
            {
                // An ICMP "port unreachable" from an earlier send surfaces here on some systems.
                continue;
            }

            foreach (var (endPoint, datagram) in Handle(received.Buffer, received.RemoteEndPoint))
            {
                try
                {
                    await socket.SendAsync(datagram, endPoint);
                }
                catch (SocketException)
                {
                }
            }
        }
    }

    private List<(IPEndPoint, byte[])> Handle(byte[] packet, IPEndPoint from)
    {
        var outgoing = new List<(IPEndPoint, byte[])>();
        lock (state.Gate)
        {
            if (MochaUdpMediaProtocol.TryParseAuthRequest(packet, out var request))
            {
                var accepted = state.Sessions.TryGetValue(request!.SessionId, out var authSession) &&
                               authSession.MediaTickets.TryGetValue(request.UserId, out var ticket) &&
                               ticket == request.Ticket;
                if (accepted)
                {
                    authSession!.UdpMembers[from] = (request.UserId, request.MediaChannel);
                }

                outgoing.Add((from, MochaUdpMediaProtocol.CreateAuthResponse(accepted, accepted ? null : "BAD_TICKET")));
                return outgoing;
            }

            var session = state.Sessions.Values.FirstOrDefault(candidate => candidate.UdpMembers.ContainsKey(from));
            if (session is null)
            {
                return outgoing;
            }

            var (senderUserId, channel) = session.UdpMembers[from];
            byte[]? relayed = null;
            if (MochaUdpMediaProtocol.TryParseMediaFragment(packet, out var fragment))
            {
                relayed = MochaUdpMediaProtocol.CreateRelayedMediaFragment(
                    fragment!.Cmd,
                    senderUserId,
                    fragment.SequenceNumber,
                    fragment.PresentationTimestampMs,
                    fragment.IsKeyFrame,
                    fragment.FragmentIndex,
                    fragment.FragmentCount,
                    fragment.Payload);
                session.LastMediaSequenceNumbers[(senderUserId, channel)] =
                    Math.Max(session.LastMediaSequenceNumbers.GetValueOrDefault((senderUserId, channel)), fragment.SequenceNumber);
                if (_fragments.Add(from.ToString(), fragment) is { } payload)
                {
                    foreach (var companion in session.Companions)
                    {
                        companion.SendMedia(fragment.Cmd, senderUserId, channel, payload);
                    }
                }
            }
            else if (MochaUdpMediaProtocol.TryParseVideoKeyFrameRequest(packet, out _))
            {
                relayed = MochaUdpMediaProtocol.CreateRelayedVideoKeyFrameRequest(senderUserId);
            }

            if (relayed is not null)
            {
                outgoing.AddRange(session.UdpMembers
                    .Where(member => member.Value.UserId != senderUserId && member.Value.Channel == channel)
                    .Select(member => (member.Key, relayed)));
            }
        }

        return outgoing;
    }

    /// <summary>
    /// Called under the state lock: one sequence number per payload, in fragments of at most
    /// <see cref="MochaUdpMediaProtocol.RecommendedMediaFragmentPayloadBytes"/>.
    /// </summary>
    public void SendToUdpMembers(MochaStandInSession session, string senderUserId, string channel, string cmd, int sequenceNumber, byte[] payload)
    {
        var parts = MochaUdpMediaFragmentAssembler.Split(payload);
        var timestampMs = (int)_clock.ElapsedMilliseconds;
        foreach (var member in session.UdpMembers.Where(member => member.Value.UserId != senderUserId && member.Value.Channel == channel))
        {
            for (var index = 0; index < parts.Count; index++)
            {
                try
                {
                    socket.Send(MochaUdpMediaProtocol.CreateRelayedMediaFragment(
                        cmd, senderUserId, sequenceNumber, timestampMs, false, index, parts.Count, parts[index].Span), member.Key);
                }
                catch (SocketException)
                {
                }
            }
        }
    }
}
