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
