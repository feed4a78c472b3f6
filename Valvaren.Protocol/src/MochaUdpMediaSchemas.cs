/*
 * Immutable records for UDP media: an auth request and its reply, packet fragments, and received
 * packets.
 */
namespace Valvaren.Protocol;

public sealed record MochaUdpMediaAuthRequest(
    string UserId,
    string SessionId,
    string Ticket,
    string MediaChannel);

public sealed record MochaUdpMediaAuthResponse(bool Accepted, string Error);

/// <summary>
/// FragmentIndex and FragmentCount place this Payload among the pieces of one media packet.
/// </summary>
public sealed record MochaUdpMediaPacketFragment(
    string Cmd,
    int SequenceNumber,
    int PresentationTimestampMs,
    bool IsKeyFrame,
    int FragmentIndex,
    int FragmentCount,
    string SenderUserId,
    byte[] Payload);

/// <summary>
/// Has a fragment's header fields but not FragmentIndex or FragmentCount.
/// </summary>
public sealed record MochaUdpReceivedMediaPacket(
    string Cmd,
    string SenderUserId,
    byte[] Payload,
    int SequenceNumber,
    int PresentationTimestampMs,
    bool IsKeyFrame);
