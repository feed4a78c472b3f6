/*
 * Encodes and decodes the binary datagrams of a UDP media relay: JSON authentication requests and
 * responses, audio and video fragments, and video key-frame requests. Every packet starts with a
 * version byte and a packet-type byte. Control packets then carry a raw payload, built by
 * BuildControlPacket and checked by TryReadControlPacket. Fragments carry a fixed 20-byte
 * little-endian header, an optional UTF-8 sender id and the media bytes. The client and relayed
 * fragment builders differ only in whether the sender id is written, so TryParseMediaFragment
 * reads both forms.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;

namespace Valvaren.Protocol;

public static class MochaUdpMediaProtocol
{
    public const byte CurrentVersion = 1;
    /// <summary>
    /// A fragment is 20 header bytes plus the sender id bytes plus the payload, so a payload of
    /// this size with a 10-byte sender id gives a 1054-byte datagram.
    /// </summary>
    public const int RecommendedMediaFragmentPayloadBytes = 1024;

    private const byte PacketTypeAuthRequest = 1;
    private const byte PacketTypeAuthResponse = 2;
    private const byte PacketTypeAudioFragment = 3;
    private const byte PacketTypeVideoFragment = 4;
    private const byte PacketTypeVideoKeyFrameRequest = 5;
    private const ushort MediaFlagKeyFrame = 0x0001;
    /// <summary>
    /// Header layout: version at 0, type at 1, sequence at 2..5, timestamp at 6..9, fragment index
    /// at 10..11, fragment count at 12..13, sender id length at 14..15 and flags at 16..17. Bytes
    /// 18..19 are left zero by the writer and are not read by the parser.
    /// </summary>
    private const int MediaHeaderLength = 20;

    public static byte[] CreateAuthRequest(string userId, string sessionId, string ticket, string mediaChannel)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(new MochaUdpMediaAuthRequest(userId, sessionId, ticket, mediaChannel));
        return BuildControlPacket(PacketTypeAuthRequest, payload);
    }

    public static bool TryParseAuthRequest(ReadOnlySpan<byte> packet, out MochaUdpMediaAuthRequest? request)
    {
        request = null;

        // Rejects packets with the wrong version or type before any JSON is read.
        if (!TryReadControlPacket(packet, PacketTypeAuthRequest, out var payload))
        {
            return false;
        }

        try
        {
            request = JsonSerializer.Deserialize<MochaUdpMediaAuthRequest>(payload);
            // UserId, SessionId and Ticket must be non-blank, while MediaChannel is not checked.
            // When this returns false because a field is blank, request still holds the
            // deserialized object.
            return request is not null &&
                   !string.IsNullOrWhiteSpace(request.UserId) &&
                   !string.IsNullOrWhiteSpace(request.SessionId) &&
                   !string.IsNullOrWhiteSpace(request.Ticket);
        }
        catch
        {
            // Malformed JSON makes the deserializer throw, and that is reported as a failed parse
            // instead of an exception.
            request = null;
            return false;
        }
    }

    public static byte[] CreateAuthResponse(bool accepted, string? error = null)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(new MochaUdpMediaAuthResponse(accepted, error));
        return BuildControlPacket(PacketTypeAuthResponse, payload);
    }

    public static bool TryParseAuthResponse(ReadOnlySpan<byte> packet, out MochaUdpMediaAuthResponse? response)
    {
        response = null;
        if (!TryReadControlPacket(packet, PacketTypeAuthResponse, out var payload))
        {
            return false;
        }

        try
        {
            response = JsonSerializer.Deserialize<MochaUdpMediaAuthResponse>(payload);
            // Only a null result is rejected here; the Accepted and Error values are passed
            // through unchecked.
            return response is not null;
        }
        catch
        {
            response = null;
            return false;
        }
    }

    public static byte[] CreateClientMediaFragment(
        string cmd,
        int sequenceNumber,
        int presentationTimestampMs,
        bool isKeyFrame,
        int fragmentIndex,
        int fragmentCount,
        ReadOnlySpan<byte> payload)
    {
        return CreateMediaFragment(cmd, sequenceNumber, presentationTimestampMs, isKeyFrame, fragmentIndex, fragmentCount, null, payload);
    }

    public static byte[] CreateRelayedMediaFragment(
        string cmd,
        string senderUserId,
        int sequenceNumber,
        int presentationTimestampMs,
        bool isKeyFrame,
        int fragmentIndex,
        int fragmentCount,
        ReadOnlySpan<byte> payload)
    {
        return CreateMediaFragment(cmd, sequenceNumber, presentationTimestampMs, isKeyFrame, fragmentIndex, fragmentCount, senderUserId, payload);
    }

    public static bool TryParseMediaFragment(
        ReadOnlySpan<byte> packet,
        out MochaUdpMediaPacketFragment? fragment)
    {
        fragment = null;
        // Neither the version nor the type byte is checked before the length, so anything shorter
        // than the 20-byte header fails at once.
        if (packet.Length < MediaHeaderLength || packet[0] != CurrentVersion)
        {
            return false;
        }

        // The result uses the same upper-case names that CreateMediaFragment accepts, so a parsed
        // fragment can be re-encoded as it is.
        var mediaType = packet[1] switch
        {
            PacketTypeAudioFragment => "AUD",
            PacketTypeVideoFragment => "VID",
            _ => null
        };

        if (mediaType is null)
        {
            return false;
        }

        var sequenceNumber = BinaryPrimitives.ReadInt32LittleEndian(packet.Slice(2, 4));
        var presentationTimestampMs = BinaryPrimitives.ReadInt32LittleEndian(packet.Slice(6, 4));
        var fragmentIndex = BinaryPrimitives.ReadUInt16LittleEndian(packet.Slice(10, 2));
        var fragmentCount = BinaryPrimitives.ReadUInt16LittleEndian(packet.Slice(12, 2));
        var senderUserIdByteCount = BinaryPrimitives.ReadUInt16LittleEndian(packet.Slice(14, 2));
        var flags = BinaryPrimitives.ReadUInt16LittleEndian(packet.Slice(16, 2));

        // The count is unsigned, so this rejects a count of zero and any index outside the range 0
        // to count-1. For example, index 3 with count 3 is rejected.
        if (fragmentCount <= 0 || fragmentIndex >= fragmentCount)
        {
            return false;
        }

        var offset = MediaHeaderLength;
        // The datagram must hold the whole sender id. The payload may be empty, so a 20-byte
        // packet with a zero length field is still accepted.
        if (packet.Length < offset + senderUserIdByteCount)
        {
            return false;
        }

        string? senderUserId = null;
        if (senderUserIdByteCount > 0)
        {
            senderUserId = Encoding.UTF8.GetString(packet.Slice(offset, senderUserIdByteCount));
            offset += senderUserIdByteCount;
        }

        // Only bit 0x0001 of the flags is read. The payload is copied out, so the fragment does
        // not depend on the caller's buffer.
        fragment = new MochaUdpMediaPacketFragment(
            mediaType,
            sequenceNumber,
            presentationTimestampMs,
            (flags & MediaFlagKeyFrame) != 0,
            fragmentIndex,
            fragmentCount,
            senderUserId,
            packet[offset..].ToArray());
        return true;
    }

    public static byte[] CreateVideoKeyFrameRequest()
    {
        return BuildControlPacket(PacketTypeVideoKeyFrameRequest, ReadOnlySpan<byte>.Empty);
    }

    public static byte[] CreateRelayedVideoKeyFrameRequest(string senderUserId)
    {
        // A non-empty payload on a key-frame request carries the sender id. The plain request has
        // an empty payload and is two bytes long.
        var senderUserIdBytes = Encoding.UTF8.GetBytes(senderUserId);
        return BuildControlPacket(PacketTypeVideoKeyFrameRequest, senderUserIdBytes);
    }

    public static bool TryParseVideoKeyFrameRequest(ReadOnlySpan<byte> packet, out string? senderUserId)
    {
        senderUserId = null;
        if (!TryReadControlPacket(packet, PacketTypeVideoKeyFrameRequest, out var payload))
        {
            return false;
        }

        if (payload.Length > 0)
        {
            senderUserId = Encoding.UTF8.GetString(payload);
        }

        return true;
    }

    private static byte[] CreateMediaFragment(
        string cmd,
        int sequenceNumber,
        int presentationTimestampMs,
        bool isKeyFrame,
        int fragmentIndex,
        int fragmentCount,
        string? senderUserId,
        ReadOnlySpan<byte> payload)
    {
        // The cmd match ignores case, so "vid" and "VID" both map to the video type. Any other
        // value throws instead of producing a packet.
        var packetType = cmd.ToUpperInvariant() switch
        {
            "AUD" => PacketTypeAudioFragment,
            "VID" => PacketTypeVideoFragment,
            _ => throw new ArgumentOutOfRangeException(nameof(cmd), "Only AUD and VID are supported over the UDP media relay.")
        };

        // A blank sender id is written with length zero, so the parser returns it as null.
        var senderUserIdBytes = string.IsNullOrWhiteSpace(senderUserId)
            ? Array.Empty<byte>()
            : Encoding.UTF8.GetBytes(senderUserId);
        var buffer = new byte[MediaHeaderLength + senderUserIdBytes.Length + payload.Length];
        buffer[0] = CurrentVersion;
        buffer[1] = packetType;
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(2, 4), sequenceNumber);
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(6, 4), presentationTimestampMs);
        // Each checked cast throws OverflowException for a negative value or one above 65535
        // instead of wrapping.
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(10, 2), checked((ushort)fragmentIndex));
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(12, 2), checked((ushort)fragmentCount));
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(14, 2), checked((ushort)senderUserIdBytes.Length));
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(16, 2), isKeyFrame ? MediaFlagKeyFrame : (ushort)0);

        if (senderUserIdBytes.Length > 0)
        {
            senderUserIdBytes.CopyTo(buffer.AsSpan(MediaHeaderLength));
        }

        // The payload goes right after the sender id. With sender "ab" and 100 payload bytes, it
        // starts at offset 22 of a 122-byte buffer.
        payload.CopyTo(buffer.AsSpan(MediaHeaderLength + senderUserIdBytes.Length));
        return buffer;
    }

    private static byte[] BuildControlPacket(byte packetType, ReadOnlySpan<byte> payload)
    {
        var buffer = new byte[2 + payload.Length];
        buffer[0] = CurrentVersion;
        buffer[1] = packetType;
        payload.CopyTo(buffer.AsSpan(2));
        return buffer;
    }

    private static bool TryReadControlPacket(ReadOnlySpan<byte> packet, byte expectedType, out ReadOnlySpan<byte> payload)
    {
        payload = default;
        if (packet.Length < 2 || packet[0] != CurrentVersion || packet[1] != expectedType)
        {
            return false;
        }

        // The payload is a slice of the caller's packet, so it is valid only as long as that
        // buffer is.
        payload = packet[2..];
        return true;
    }
}
