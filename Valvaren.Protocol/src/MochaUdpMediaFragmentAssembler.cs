namespace Valvaren.Protocol;

/// <summary>
/// Puts the fragments of relayed media packets (<see cref="MochaUdpMediaProtocol"/>) back together,
/// per sender, command and sequence number.
/// </summary>
public sealed class MochaUdpMediaFragmentAssembler
{
    private readonly Dictionary<(string? Sender, string Cmd, int Sequence), byte[]?[]> _partialPackets = [];

    /// <summary>
    /// The parts of at most <see cref="MochaUdpMediaProtocol.RecommendedMediaFragmentPayloadBytes"/> that a
    /// payload goes out in, one fragment each (one empty part for an empty payload).
    /// </summary>
    public static IReadOnlyList<ReadOnlyMemory<byte>> Split(byte[] payload)
    {
        const int fragmentBytes = MochaUdpMediaProtocol.RecommendedMediaFragmentPayloadBytes;
        var fragmentCount = Math.Max(1, (payload.Length + fragmentBytes - 1) / fragmentBytes);
        return Enumerable.Range(0, fragmentCount)
            .Select(index => new ReadOnlyMemory<byte>(payload, index * fragmentBytes, Math.Min(fragmentBytes, payload.Length - index * fragmentBytes)))
            .ToArray();
    }

    /// <summary>
    /// Returns the whole payload once its last missing fragment arrives, and otherwise null.
    /// </summary>
    public byte[]? Add(string? sender, MochaUdpMediaPacketFragment fragment)
    {
        if (fragment.FragmentCount == 1)
        {
            return fragment.Payload;
        }

        var key = (sender, fragment.Cmd, fragment.SequenceNumber);
        if (!_partialPackets.TryGetValue(key, out var parts))
        {
            parts = new byte[fragment.FragmentCount][];
            _partialPackets[key] = parts;
        }

        parts[fragment.FragmentIndex] = fragment.Payload;
        if (parts.Any(part => part is null))
        {
            return null;
        }

        // Packets that lost a fragment and are well behind this one will not complete any more.
        foreach (var stale in _partialPackets.Keys.Where(other =>
                     other == key || (other.Sender == sender && other.Cmd == fragment.Cmd && other.Sequence < fragment.SequenceNumber - 64)).ToList())
        {
            _partialPackets.Remove(stale);
        }

        return parts.SelectMany(part => part!).ToArray();
    }
}
