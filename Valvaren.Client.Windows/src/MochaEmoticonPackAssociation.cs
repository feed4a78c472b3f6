using System.IO;
using Microsoft.Win32;

namespace Valvaren.Client.Windows;

/// <summary>
/// Opens ".mep" files with this program for the current user only (HKCU\Software\Classes), so no
/// elevation is needed.
/// </summary>
internal static class MochaEmoticonPackAssociation
{
    internal const string Extension = ".mep";
    internal const string ProgId = "MochaMessenger.EmoticonPack";
    internal const string FileTypeDescription = "Mocha Emoticon Pack";
    internal const string IconRelativePath = "Assets\\MochaEmoticonPack.ico";
    private const string ClassesPath = @"Software\Classes";

    /// <summary>
    /// The main window's service addresses (MochaStartupArguments.ServiceArguments), so a pack opened
    /// through the association signs in to the same service as the Run key.
    /// </summary>
    internal static string ServiceArguments { get; set; } = string.Empty;

    /// <summary>
    /// False as well when the association points at another copy of the program.
    /// </summary>
    public static bool IsAssociated()
    {
        using var extensionKey = Registry.CurrentUser.OpenSubKey($@"{ClassesPath}\{Extension}");
        using var commandKey = Registry.CurrentUser.OpenSubKey($@"{ClassesPath}\{ProgId}\shell\open\command");
        return string.Equals(extensionKey?.GetValue(string.Empty) as string, ProgId, StringComparison.OrdinalIgnoreCase)
               && string.Equals(commandKey?.GetValue(string.Empty) as string, BuildOpenCommand(), StringComparison.OrdinalIgnoreCase);
    }

    public static bool TryAssociateCurrentUser(out string error)
    {
        try
        {
            using (var extensionKey = Registry.CurrentUser.CreateSubKey($@"{ClassesPath}\{Extension}"))
            {
                extensionKey.SetValue(string.Empty, ProgId);
            }

            using var progIdKey = Registry.CurrentUser.CreateSubKey($@"{ClassesPath}\{ProgId}");
            progIdKey.SetValue(string.Empty, FileTypeDescription);
            using (var iconKey = progIdKey.CreateSubKey("DefaultIcon"))
            {
                iconKey.SetValue(string.Empty, Path.Combine(AppContext.BaseDirectory, IconRelativePath));
            }

            using (var commandKey = progIdKey.CreateSubKey(@"shell\open\command"))
            {
                commandKey.SetValue(string.Empty, BuildOpenCommand());
            }

            error = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    internal static string BuildOpenCommand() => $"\"{Environment.ProcessPath}\" {ServiceArguments} \"%1\"";
}
