using System.Diagnostics;
using System.Windows;
using Microsoft.Win32;

namespace Valvaren.Client.Windows;

/// <summary>
/// The program's sounds as Windows "Program Events": each event is registered under
/// HKCU\AppEvents, where the Sound control panel lists it and keeps the user's choice in .Current.
/// </summary>
internal static class MochaWindowsSoundEvents
{
    private const string AppKeyPath = @"AppEvents\Schemes\Apps\MochaMessenger";
    private const string EventLabelsPath = @"AppEvents\EventLabels";

    private static readonly IReadOnlyList<MochaSoundEvent> Events =
    [
        new("MochaOnline", "Mocha Messenger: contact signs in", "online.wav"),
        new("MochaMessage", "Mocha Messenger: new instant message", "message.wav"),
        new("MochaOffline", "Mocha Messenger: contact signs out", "offline.wav"),
        new("MochaAlert", "Mocha Messenger: alert", "alert.wav")
    ];

    /// <summary>
    /// Null or blank means no sound.
    /// </summary>
    public static string? ResolveSoundPath(MochaToastKind kind)
    {
        var soundEvent = Events.First(candidate => candidate.EventName == $"Mocha{kind}");
        using var currentKey = Registry.CurrentUser.OpenSubKey($@"{AppKeyPath}\{soundEvent.EventName}\.Current");
        // A registered empty value means the user chose "(None)", so no sound plays.
        return currentKey?.GetValue(string.Empty) as string ?? MochaClientAssetCatalog.TryGetSoundAssetPath(soundEvent.DefaultFileName);
    }

    public static void OpenWindowsSoundControlPanel(Window owner)
    {
        try
        {
            using var appKey = Registry.CurrentUser.CreateSubKey(AppKeyPath);
            appKey.SetValue(string.Empty, "Mocha Messenger");
            foreach (var soundEvent in Events)
            {
                using var labelKey = Registry.CurrentUser.CreateSubKey($@"{EventLabelsPath}\{soundEvent.EventName}");
                labelKey.SetValue(string.Empty, soundEvent.Label);
                var defaultPath = MochaClientAssetCatalog.TryGetSoundAssetPath(soundEvent.DefaultFileName) ?? string.Empty;
                using var defaultKey = appKey.CreateSubKey($@"{soundEvent.EventName}\.Default");
                defaultKey.SetValue(string.Empty, defaultPath);
                // .Current is the user's choice, so it is only filled in the first time.
                using var currentKey = appKey.CreateSubKey($@"{soundEvent.EventName}\.Current");
                if (currentKey.GetValue(string.Empty) is null)
                {
                    currentKey.SetValue(string.Empty, defaultPath);
                }
            }

            // Page 2 of the Sound control panel is the Sounds tab.
            Process.Start(new ProcessStartInfo("control", "mmsys.cpl,,2") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, $"Mocha Messenger could not open the Windows sound settings.\r\n\r\n{ex.Message}", "Mocha Messenger", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private sealed record MochaSoundEvent(string EventName, string Label, string DefaultFileName);
}
