namespace Valvaren.Client.Windows;

internal sealed record MochaHttpResponse(int StatusCode, string Body);

internal sealed record MochaBinaryHttpResponse(int StatusCode, byte[] BodyBytes);

internal sealed record LegacyVideoDevice(int Id, string Name)
{
    /// <summary>
    /// Pick lists display ToString, so this shows just the name.
    /// </summary>
    public override string ToString() => Name;
}

internal sealed record LegacyAudioInputDevice(int Id, string Name)
{
    public override string ToString() => Name;
}

internal sealed record LegacyAudioOutputDevice(int Id, string Name)
{
    public override string ToString() => Name;
}

/// <summary>
/// BGRA32 pixels, top row first, Stride bytes per row.
/// </summary>
internal sealed record MochaRawVideoFrame(int Width, int Height, int Stride, byte[] Pixels);
