/*
 * Immutable record pairing a buffered audio payload with its missing-packet count.
 */
namespace Valvaren.Client.Windows;

internal sealed record MochaBufferedAudioPacket(byte[] Payload, int MissingPacketCount);
