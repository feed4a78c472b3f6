namespace Valvaren.Client.Windows;

internal static partial class MochaWindowsSoundEvents
{
    /// <summary>
    /// Null or blank means no sound.
    /// </summary>
    public static string? ResolveSoundPath(MochaToastKind kind) => ResolveEventSoundPath($"Mocha{kind}");
}
