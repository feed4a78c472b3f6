/*
 * Picks the outgoing video format: VP8 at 320x240 when the vpx library has loaded, otherwise JPEG
 * frames at 160x120, both every 66 ms at quality 40.
 */
namespace Valvaren.Client.Windows;

internal sealed record MochaMediaVideoSettings(
    MochaVideoCodecKind CodecKind,
    int FrameWidth,
    int FrameHeight,
    int FrameIntervalMs,
    long JpegQuality
)
{
    /// <summary>
    /// The camera defaults of IMochaCameraFrameSource: 160x120 every 66 ms, JPEG quality 40.
    /// </summary>
    public static MochaMediaVideoSettings LegacyJpeg { get; } = new(MochaVideoCodecKind.JpegFrame, 160, 120, 66, 40L);
    public static MochaMediaVideoSettings PreferredVp8 { get; } = new(MochaVideoCodecKind.Vp8, 320, 240, 66, 40L);

    /// <summary>
    /// Any codec kind other than Vp8 is named "jpeg" on the wire.
    /// </summary>
    public string WireCodecName => CodecKind == MochaVideoCodecKind.Vp8 ? "vp8" : "jpeg";
}

internal static class MochaVideoCodecSupport
{
    public static bool IsVp8RuntimeAvailable => MochaVpxNativeMethods.IsLoaded;

    public static MochaMediaVideoSettings GetPreferredOutgoingVideoSettings() =>
        IsVp8RuntimeAvailable ? MochaMediaVideoSettings.PreferredVp8 : MochaMediaVideoSettings.LegacyJpeg;

    /// <summary>
    /// jpeg is listed in both cases; vp8 comes first, and only when its library loaded.
    /// </summary>
    public static string[] GetSupportedOutgoingVideoCodecs() =>
        IsVp8RuntimeAvailable ? ["vp8", "jpeg"] : ["jpeg"];
}
