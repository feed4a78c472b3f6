/*
 * Holds the Windows client's per-user settings, normalizes them and keeps them as indented JSON in
 * the user's roaming application data folder. Load reads the file, runs it through Sanitize and
 * then unprotects the proxy password. Save sanitizes a copy, protects the proxy password with
 * DPAPI through MochaCredentialProtector and writes the file. Sanitize works on a Clone, so
 * normalizing does not alter the instance it is given. MergeChanges lets a settings dialog edit a
 * copy and apply back only what it changed, and TakeProfileFor clears per-account profile values
 * when a different account signs in.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Valvaren.Protocol;

namespace Valvaren.Client.Windows;

/// <summary>
/// A plain settings bag that is serialized by System.Text.Json. Each public property is also one
/// unit of comparison in MergeChanges, so a new property takes part in merging without extra code.
/// </summary>
public sealed class MochaClientOptions
{
    public bool MessageFontBold { get; set; }

    public bool MessageFontItalic { get; set; }

    public bool MessageFontUnderline { get; set; }

    public bool UseHeadphonesForTuning { get; set; }

    public bool HasCompletedAudioVideoTuningWizard { get; set; }

    public bool SuppressConversationLinkWarning { get; set; }

    public bool UseRenderSafeUiMode { get; set; }

    public bool UseWindowsColorScheme { get; set; }

    public bool HasPromptedForMepAssociation { get; set; }

    public bool HasPrunedLegacyBundledAquaPack { get; set; }

    public bool AlwaysAskForPassword { get; set; }

    public bool SharedComputerHideTabs { get; set; }

    public bool UseProxyServer { get; set; }

    public bool AutoSignInEnabled { get; set; }

    /// <summary>
    /// Chooses one of three sentences. Not connected wins over everything else, then a direct
    /// connection when no proxy is set, and otherwise the proxy fields are inserted as they are
    /// stored, for example "SOCKS Version 4 at host:1080".
    /// </summary>
    public string GetConnectionSummary(bool isCurrentlyConnected)
    {
        if (!isCurrentlyConnected)
        {
            return "You are currently NOT connected to Mocha Messenger Service.";
        }

        if (!UseProxyServer)
        {
            return "You are currently connected to Mocha Messenger Service using a direct connection (no firewall).";
        }

        return $"Mocha Messenger is currently connected using {ProxyType} at {ProxyServer}:{ProxyPort}.";
    }

    /// <summary>
    /// The account that the display name, personal message and social handles belong to.
    /// </summary>
    public string ProfileUsername { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string PersonalMessage { get; set; } = string.Empty;

    /// <summary>
    /// Sanitize rebuilds this from the parsed family, size and style, so hand edits that disagree
    /// with MessageFontFamily or MessageFontSizePoints do not last past the next load or save.
    /// </summary>
    public string MessageFontDescription { get; set; } = "Microsoft Sans Serif, 9.8 pt";

    public string MessageFontFamily { get; set; } = "Microsoft Sans Serif";

    /// <summary>
    /// Sanitize clamps this to 6–72 points, so a stored 100 becomes 72 and a stored 2 becomes 6.
    /// </summary>
    public double MessageFontSizePoints { get; set; } = 9.8d;

    public string MessageTextColor { get; set; } = "#000000";

    public bool ShowMessageGraphics { get; set; } = true;

    public string CountryRegion { get; set; } = string.Empty;

    public string HomeAreaCode { get; set; } = string.Empty;

    public string HomePhoneNumber { get; set; } = string.Empty;

    public string WorkAreaCode { get; set; } = string.Empty;

    public string WorkPhoneNumber { get; set; } = string.Empty;

    public string MobileAreaCode { get; set; } = string.Empty;

    public string MobilePhoneNumber { get; set; } = string.Empty;

    public string YouTubeHandle { get; set; } = string.Empty;

    public string DiscordHandle { get; set; } = string.Empty;

    public string InstagramHandle { get; set; } = string.Empty;

    public string TikTokHandle { get; set; } = string.Empty;

    public string PlayStationHandle { get; set; } = string.Empty;

    public string XboxLiveHandle { get; set; } = string.Empty;

    public bool RunWhenWindowsStarts { get; set; } = true;

    public bool RunInBackground { get; set; } = true;

    public bool ShowAwayWhenInactive { get; set; } = true;

    /// <summary>
    /// Sanitize clamps this to 1–999, so a stored 0 becomes 1.
    /// </summary>
    public int InactiveMinutes { get; set; } = 5;

    public bool DisplayContactAlerts { get; set; } = true;

    public bool DisplayInstantMessageAlerts { get; set; } = true;

    public bool DisplayEmailAlerts { get; set; } = true;
    
    public bool PlaySoundOnActivity { get; set; } = true;

    /// <summary>
    /// Sanitize restores this same Documents subfolder when the value is blank or whitespace.
    /// </summary>
    public string ReceivedFilesFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Mocha Messenger Service");

    public string PreferredCameraName { get; set; } = string.Empty;

    public string PreferredMicrophoneName { get; set; } = string.Empty;

    public string PreferredSpeakerName { get; set; } = string.Empty;

    /// <summary>
    /// This and MicrophoneAdjustmentPercent are clamped to 0–100 by Sanitize, so 150 becomes 100
    /// and -5 becomes 0.
    /// </summary>
    public int SpeakerTestVolumePercent { get; set; } = 80;

    public int MicrophoneAdjustmentPercent { get; set; } = 100;

    public string ActiveEmoticonPackSourceKey { get; set; } = string.Empty;

    /// <summary>
    /// These fingerprints are kept only as trimmed strings. An empty string is the default when
    /// nothing has been recorded yet.
    /// </summary>
    public string LastNotifiedEulaFingerprint { get; set; } = string.Empty;

    public string LastNotifiedPrivacyPolicyFingerprint { get; set; } = string.Empty;

    public string LastUpcomingNotifiedEulaFingerprint { get; set; } = string.Empty;

    public string LastUpcomingNotifiedPrivacyPolicyFingerprint { get; set; } = string.Empty;

    public string LastUpcomingAcceptedEulaFingerprint { get; set; } = string.Empty;

    public string LastUpcomingAcceptedPrivacyPolicyFingerprint { get; set; } = string.Empty;

    /// <summary>
    /// Sanitize drops blank ids, trims the rest and removes case-insensitive duplicates, keeping
    /// the first spelling.
    /// </summary>
    public List<string> BlockedContactIds { get; set; } = [];

    public bool AlertWhenOthersAddMe { get; set; } = true;

    /// <summary>
    /// Sanitize puts this default back when the stored value is blank.
    /// </summary>
    public string ProxyType { get; set; } = "SOCKS Version 4";

    public string ProxyServer { get; set; } = string.Empty;

    public string ProxyPort { get; set; } = string.Empty;

    public string ProxyUserId { get; set; } = string.Empty;

    /// <summary>
    /// Held as plain text in memory. Save writes it protected and Load turns it back into plain
    /// text.
    /// </summary>
    public string ProxyPassword { get; set; } = string.Empty;

    /// <summary>
    /// Sanitize keeps at most the first 12 distinct, trimmed, non-blank addresses in their stored
    /// order.
    /// </summary>
    public List<string> RecentSignInAddresses { get; set; } = [];

    public string AutoSignInAddress { get; set; } = string.Empty;

    /// <summary>
    /// Stored and loaded as it stands apart from trimming. Unlike ProxyPassword, Save does not pass
    /// it through MochaCredentialProtector.
    /// </summary>
    public string ProtectedAutoSignInPassword { get; set; } = string.Empty;

    /// <summary>
    /// Sanitize keeps only "OnlineOffline" (in any casing) or "Groups". Any other value, including
    /// null, becomes "Groups".
    /// </summary>
    public string ContactSortMode { get; set; } = "Groups";

    /// <summary>
    /// ToList gives each instance its own list, so editing one instance's categories cannot change
    /// the shared default array.
    /// </summary>
    public List<string> ContactCategoryNames { get; set; } = DefaultContactCategoryNames.ToList();

    /// <summary>
    /// Clone and Sanitize both rebuild this dictionary with a case-insensitive comparer, whatever
    /// comparer it came with.
    /// </summary>
    public Dictionary<string, List<string>> ContactGroups { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// After Sanitize this holds at most 250 entries, newest first.
    /// </summary>
    public List<MochaAlertHistoryEntry> AlertHistory { get; set; } = [];

    /// <summary>
    /// Used only as the initial value of ContactCategoryNames. As a static field it is not a
    /// property, so MergeChanges does not see it.
    /// </summary>
    public static readonly string[] DefaultContactCategoryNames =
    [
        "Coworkers",
        "Family",
        "Favorites",
        "Friends"
    ];

    public MochaClientOptions Clone()
    {
        // Copies strings and value types directly. The lists and the dictionary are rebuilt as new
        // collections, with null collections turned into empty ones, so changing a clone's
        // collections leaves this instance's collections untouched. AlertHistory copies the list,
        // not its entries.
        return new MochaClientOptions
        {
            ProfileUsername = ProfileUsername,
            DisplayName = DisplayName,
            PersonalMessage = PersonalMessage,
            MessageFontDescription = MessageFontDescription,
            MessageFontFamily = MessageFontFamily,
            MessageFontSizePoints = MessageFontSizePoints,
            MessageFontBold = MessageFontBold,
            MessageFontItalic = MessageFontItalic,
            MessageFontUnderline = MessageFontUnderline,
            MessageTextColor = MessageTextColor,
            ShowMessageGraphics = ShowMessageGraphics,
            CountryRegion = CountryRegion,
            HomeAreaCode = HomeAreaCode,
            HomePhoneNumber = HomePhoneNumber,
            WorkAreaCode = WorkAreaCode,
            WorkPhoneNumber = WorkPhoneNumber,
            MobileAreaCode = MobileAreaCode,
            MobilePhoneNumber = MobilePhoneNumber,
            YouTubeHandle = YouTubeHandle,
            DiscordHandle = DiscordHandle,
            InstagramHandle = InstagramHandle,
            TikTokHandle = TikTokHandle,
            PlayStationHandle = PlayStationHandle,
            XboxLiveHandle = XboxLiveHandle,
            RunWhenWindowsStarts = RunWhenWindowsStarts,
            RunInBackground = RunInBackground,
            ShowAwayWhenInactive = ShowAwayWhenInactive,
            InactiveMinutes = InactiveMinutes,
            DisplayContactAlerts = DisplayContactAlerts,
            DisplayInstantMessageAlerts = DisplayInstantMessageAlerts,
            DisplayEmailAlerts = DisplayEmailAlerts,
            PlaySoundOnActivity = PlaySoundOnActivity,
            ReceivedFilesFolder = ReceivedFilesFolder,
            PreferredCameraName = PreferredCameraName,
            PreferredMicrophoneName = PreferredMicrophoneName,
            PreferredSpeakerName = PreferredSpeakerName,
            UseHeadphonesForTuning = UseHeadphonesForTuning,
            SpeakerTestVolumePercent = SpeakerTestVolumePercent,
            MicrophoneAdjustmentPercent = MicrophoneAdjustmentPercent,
            HasCompletedAudioVideoTuningWizard = HasCompletedAudioVideoTuningWizard,
            SuppressConversationLinkWarning = SuppressConversationLinkWarning,
            ActiveEmoticonPackSourceKey = ActiveEmoticonPackSourceKey,
            UseRenderSafeUiMode = UseRenderSafeUiMode,
            UseWindowsColorScheme = UseWindowsColorScheme,
            HasPromptedForMepAssociation = HasPromptedForMepAssociation,
            HasPrunedLegacyBundledAquaPack = HasPrunedLegacyBundledAquaPack,
            LastNotifiedEulaFingerprint = LastNotifiedEulaFingerprint,
            LastNotifiedPrivacyPolicyFingerprint = LastNotifiedPrivacyPolicyFingerprint,
            LastUpcomingNotifiedEulaFingerprint = LastUpcomingNotifiedEulaFingerprint,
            LastUpcomingNotifiedPrivacyPolicyFingerprint = LastUpcomingNotifiedPrivacyPolicyFingerprint,
            LastUpcomingAcceptedEulaFingerprint = LastUpcomingAcceptedEulaFingerprint,
            LastUpcomingAcceptedPrivacyPolicyFingerprint = LastUpcomingAcceptedPrivacyPolicyFingerprint,
            BlockedContactIds = (BlockedContactIds ?? []).ToList(),
            AlertWhenOthersAddMe = AlertWhenOthersAddMe,
            AlwaysAskForPassword = AlwaysAskForPassword,
            SharedComputerHideTabs = SharedComputerHideTabs,
            UseProxyServer = UseProxyServer,
            ProxyType = ProxyType,
            ProxyServer = ProxyServer,
            ProxyPort = ProxyPort,
            ProxyUserId = ProxyUserId,
            ProxyPassword = ProxyPassword,
            RecentSignInAddresses = (RecentSignInAddresses ?? []).ToList(),
            AutoSignInEnabled = AutoSignInEnabled,
            AutoSignInAddress = AutoSignInAddress,
            ProtectedAutoSignInPassword = ProtectedAutoSignInPassword,
            ContactSortMode = ContactSortMode,
            ContactCategoryNames = (ContactCategoryNames ?? []).ToList(),
            // Deserialized keys that differ only in case are one key here, with their groups merged.
            ContactGroups = (ContactGroups ?? new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase))
                .GroupBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    keyGroups => keyGroups.Key,
                    keyGroups => keyGroups.SelectMany(pair => pair.Value ?? []).ToList(),
                    StringComparer.OrdinalIgnoreCase),
            AlertHistory = (AlertHistory ?? []).ToList()
        };
    }

    /// <summary>
    /// At sign-in: another account than the profile's starts from the service's display name with no
    /// personal message or handles, so it never publishes the other account's. False then, as the
    /// account has no values of its own here to publish. Values kept before any account was
    /// recorded are taken as the signing-in account's.
    /// </summary>
    public bool TakeProfileFor(string username, string serviceDisplayName)
    {
        // A profile with no recorded account, or one that matches ignoring case, is claimed as it
        // stands. For example, a stored "Alice" with a sign-in as "alice" returns true and records
        // "alice".
        if (ProfileUsername.Length == 0 || string.Equals(ProfileUsername, username, StringComparison.OrdinalIgnoreCase))
        {
            ProfileUsername = username;
            return true;
        }

        // Every field in the chained assignment ends up holding string.Empty. The phone numbers
        // and country are not part of this reset.
        ProfileUsername = username;
        DisplayName = serviceDisplayName;
        PersonalMessage = YouTubeHandle = DiscordHandle = InstagramHandle = TikTokHandle = PlayStationHandle = XboxLiveHandle = string.Empty;
        return false;
    }

    /// <summary>
    /// Takes from a dialog's result only the values it changed from the copy it was opened with, so
    /// values changed here meanwhile (alerts, sign-in) are kept.
    /// </summary>
    public void MergeChanges(MochaClientOptions opened, MochaClientOptions saved)
    {
        // Compares each public property by its JSON form, so lists and dictionaries count as
        // changed only when their contents differ. For example, if opened.InactiveMinutes is 5 and
        // saved.InactiveMinutes is 10, this takes 10, while an AlertHistory that is equal in both
        // keeps this instance's newer alerts.
        foreach (var property in typeof(MochaClientOptions).GetProperties())
        {
            if (JsonSerializer.Serialize(property.GetValue(saved)) != JsonSerializer.Serialize(property.GetValue(opened)))
            {
                // Assigns saved's own value, so a changed list or dictionary is the same instance
                // that saved holds, not a copy.
                property.SetValue(this, property.GetValue(saved));
            }
        }
    }

    /// <summary>
    /// A null input yields the defaults of a fresh instance, run through the same normalizing
    /// steps.
    /// </summary>
    public static MochaClientOptions Sanitize(MochaClientOptions? options)
    {
        var sanitized = (options ?? new MochaClientOptions()).Clone();
        sanitized.DisplayName = sanitized.DisplayName.Trim();
        sanitized.PersonalMessage = sanitized.PersonalMessage.Trim();

        // Settings that still match the old Tahoma 8 pt plain default are moved to the current
        // default style before parsing. Settings the user chose differently are left alone.
        if (UsesLegacyDefaultMessageFont(sanitized))
        {
            sanitized.MessageFontDescription = MochaMessageFormatting.ToDescription(MochaMessageStyle.Default);
            sanitized.MessageFontFamily = MochaMessageStyle.Default.FontFamilyName;
            sanitized.MessageFontSizePoints = MochaMessageStyle.Default.FontSizePoints;
        }

        // The font fields are written back from the parsed style, so family, size, styles, color
        // and description agree with one another after this point.
        var messageStyle = MochaMessageFormatting.FromOptions(sanitized);
        sanitized.MessageFontFamily = messageStyle.FontFamilyName;
        sanitized.MessageFontSizePoints = Math.Clamp(messageStyle.FontSizePoints, 6d, 72d);
        sanitized.MessageFontBold = messageStyle.Bold;
        sanitized.MessageFontItalic = messageStyle.Italic;
        sanitized.MessageFontUnderline = messageStyle.Underline;
        sanitized.MessageTextColor = MochaMessageFormatting.NormalizeColorHex(messageStyle.ColorHex);
        sanitized.MessageFontDescription = MochaMessageFormatting.ToDescription(messageStyle);
        sanitized.CountryRegion = sanitized.CountryRegion.Trim();
        sanitized.HomeAreaCode = sanitized.HomeAreaCode.Trim();
        sanitized.HomePhoneNumber = sanitized.HomePhoneNumber.Trim();
        sanitized.WorkAreaCode = sanitized.WorkAreaCode.Trim();
        sanitized.WorkPhoneNumber = sanitized.WorkPhoneNumber.Trim();
        sanitized.MobileAreaCode = sanitized.MobileAreaCode.Trim();
        sanitized.MobilePhoneNumber = sanitized.MobilePhoneNumber.Trim();
        sanitized.YouTubeHandle = sanitized.YouTubeHandle.Trim();
        sanitized.DiscordHandle = sanitized.DiscordHandle.Trim();
        sanitized.InstagramHandle = sanitized.InstagramHandle.Trim();
        sanitized.TikTokHandle = sanitized.TikTokHandle.Trim();
        sanitized.PlayStationHandle = sanitized.PlayStationHandle.Trim();
        sanitized.XboxLiveHandle = sanitized.XboxLiveHandle.Trim();
        // Whitespace-only folders fall back to the Documents default instead of becoming an empty
        // path.
        sanitized.ReceivedFilesFolder = string.IsNullOrWhiteSpace(sanitized.ReceivedFilesFolder)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Mocha Messenger Service")
            : sanitized.ReceivedFilesFolder.Trim();
        sanitized.PreferredCameraName = sanitized.PreferredCameraName.Trim();
        sanitized.PreferredMicrophoneName = sanitized.PreferredMicrophoneName.Trim();
        sanitized.PreferredSpeakerName = sanitized.PreferredSpeakerName.Trim();
        sanitized.SpeakerTestVolumePercent = Math.Clamp(sanitized.SpeakerTestVolumePercent, 0, 100);
        sanitized.MicrophoneAdjustmentPercent = Math.Clamp(sanitized.MicrophoneAdjustmentPercent, 0, 100);
        sanitized.ActiveEmoticonPackSourceKey = sanitized.ActiveEmoticonPackSourceKey.Trim();
        sanitized.LastNotifiedEulaFingerprint = sanitized.LastNotifiedEulaFingerprint.Trim();
        sanitized.LastNotifiedPrivacyPolicyFingerprint = sanitized.LastNotifiedPrivacyPolicyFingerprint.Trim();
        sanitized.LastUpcomingNotifiedEulaFingerprint = sanitized.LastUpcomingNotifiedEulaFingerprint.Trim();
        sanitized.LastUpcomingNotifiedPrivacyPolicyFingerprint = sanitized.LastUpcomingNotifiedPrivacyPolicyFingerprint.Trim();
        sanitized.LastUpcomingAcceptedEulaFingerprint = sanitized.LastUpcomingAcceptedEulaFingerprint.Trim();
        sanitized.LastUpcomingAcceptedPrivacyPolicyFingerprint = sanitized.LastUpcomingAcceptedPrivacyPolicyFingerprint.Trim();
        sanitized.ProxyType = string.IsNullOrWhiteSpace(sanitized.ProxyType) ? "SOCKS Version 4" : sanitized.ProxyType.Trim();
        sanitized.ProxyServer = sanitized.ProxyServer.Trim();
        sanitized.ProxyPort = sanitized.ProxyPort.Trim();
        sanitized.ProxyUserId = sanitized.ProxyUserId.Trim();
        sanitized.ProxyPassword = sanitized.ProxyPassword.Trim();
        sanitized.AutoSignInAddress = sanitized.AutoSignInAddress.Trim();
        sanitized.ProtectedAutoSignInPassword = sanitized.ProtectedAutoSignInPassword.Trim();
        sanitized.ContactSortMode = string.Equals(sanitized.ContactSortMode, "OnlineOffline", StringComparison.OrdinalIgnoreCase)
            ? "OnlineOffline"
            : "Groups";
        // Categories are trimmed, blank ones are dropped and duplicates that differ only in case
        // are removed, keeping the first spelling in list order.
        sanitized.ContactCategoryNames = (sanitized.ContactCategoryNames ?? [])
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Keys that differ only in case or surrounding spaces ("Work" and " work") are one key,
        // and their groups are merged.
        sanitized.ContactGroups = (sanitized.ContactGroups ?? new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase))
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Key))
            .GroupBy(pair => pair.Key.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                keyGroups => keyGroups.Key,
                keyGroups => keyGroups.SelectMany(pair => pair.Value ?? [])
                    .Where(group => !string.IsNullOrWhiteSpace(group))
                    .Select(group => group.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                StringComparer.OrdinalIgnoreCase);
        // Blocked ids are filtered like the categories, but without any count limit.
        sanitized.BlockedContactIds = (sanitized.BlockedContactIds ?? [])
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Take(12) runs after de-duplication, so twelve distinct addresses survive even when the
        // stored list repeats some of them.
        sanitized.RecentSignInAddresses = (sanitized.RecentSignInAddresses ?? [])
            .Where(address => !string.IsNullOrWhiteSpace(address))
            .Select(address => address.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(12)
            .ToList();
        // An entry needs a non-blank EntryId, Kind and Title. Duplicates are found by the
        // untrimmed EntryId ignoring case, and the first one in stored order wins. A
        // CreatedUnixSeconds of 0 or less is replaced with the current time, so such entries sort
        // as newest. For example, entries stamped 100, 0 and 300 end up ordered as now, 300, 100,
        // and anything past 250 is cut from the oldest end.
        sanitized.AlertHistory = (sanitized.AlertHistory ?? [])
            .Where(entry => entry != null)
            .Where(entry => !string.IsNullOrWhiteSpace(entry!.EntryId) && !string.IsNullOrWhiteSpace(entry.Kind) && !string.IsNullOrWhiteSpace(entry.Title))
            .GroupBy(entry => entry!.EntryId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First()!)
            .Select(entry => new MochaAlertHistoryEntry(
                entry.EntryId.Trim(),
                entry.Kind.Trim(),
                entry.SenderLabel?.Trim() ?? string.Empty,
                entry.Title.Trim(),
                entry.Body?.Trim() ?? string.Empty,
                entry.CreatedUnixSeconds <= 0 ? DateTimeOffset.UtcNow.ToUnixTimeSeconds() : entry.CreatedUnixSeconds))
            .OrderByDescending(entry => entry.CreatedUnixSeconds)
            .Take(250)
            .ToList();
        // Clamped last, after every other field. Nothing above depends on this value.
        sanitized.InactiveMinutes = Math.Clamp(sanitized.InactiveMinutes, 1, 999);
        return sanitized;
    }

    /// <summary>
    /// True only when every font setting matches the old default. A blank family or description, or
    /// a size of 0 or less, counts as matching. Size is compared within 0.01, so 8.005 matches and
    /// 8.1 does not.
    /// </summary>
    private static bool UsesLegacyDefaultMessageFont(MochaClientOptions options)
    {
        var isDefaultFamily = string.IsNullOrWhiteSpace(options.MessageFontFamily)
                              || string.Equals(options.MessageFontFamily.Trim(), "Tahoma", StringComparison.OrdinalIgnoreCase);
        var isDefaultDescription = string.IsNullOrWhiteSpace(options.MessageFontDescription)
                                   || string.Equals(options.MessageFontDescription.Trim(), "Tahoma, 8 pt", StringComparison.OrdinalIgnoreCase);
        // The tolerance lets sizes that went through floating-point rounding, such as 7.999, still
        // count as 8 pt.
        var isDefaultSize = options.MessageFontSizePoints <= 0d || Math.Abs(options.MessageFontSizePoints - 8d) < 0.01d;

        return isDefaultFamily
               && isDefaultDescription
               && isDefaultSize
               && !options.MessageFontBold
               && !options.MessageFontItalic
               && !options.MessageFontUnderline
               && string.Equals(
                   MochaMessageFormatting.NormalizeColorHex(options.MessageTextColor),
                   MochaMessageFormatting.NormalizeColorHex(MochaMessageStyle.Default.ColorHex),
                   StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Protects the remembered passwords (sign-in and proxy) with DPAPI, scoped to the current Windows
/// user. Only that user can read them back, and the extra entropy must be the same for Protect and
/// Unprotect.
/// </summary>
public static class MochaCredentialProtector
{
    /// <summary>
    /// The same bytes must be given to Protect and Unprotect. Changing this string makes every
    /// value saved earlier unreadable, and Unprotect then returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Mocha Messenger Sign-In");

    /// <summary>
    /// A blank or whitespace-only input gives an empty string instead of a protected value, so such
    /// a password is effectively not remembered. Otherwise the UTF-8 bytes are protected and
    /// Base64-encoded for storage in JSON.
    /// </summary>
    public static string Protect(string plainText)
    {
        if (string.IsNullOrWhiteSpace(plainText))
        {
            return string.Empty;
        }

        var bytes = Encoding.UTF8.GetBytes(plainText);
        var protectedBytes = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }

    /// <summary>
    /// Returns null for blank input and for any failure, such as text that is not Base64, data
    /// protected for another Windows user or with other entropy. Callers use null to tell that
    /// decryption did not succeed.
    /// </summary>
    public static string? Unprotect(string protectedText)
    {
        if (string.IsNullOrWhiteSpace(protectedText))
        {
            return null;
        }

        try
        {
            var raw = Convert.FromBase64String(protectedText);
            var bytes = ProtectedData.Unprotect(raw, Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            return null;
        }
    }
}

public static class MochaClientOptionsStore
{
    /// <summary>
    /// Indented output only affects how the file is laid out. Deserialization in Load uses default
    /// options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// A missing file gives sanitized defaults, and so does any exception while reading, parsing or
    /// sanitizing. Because of this, a damaged file silently resets every setting.
    /// </summary>
    public static MochaClientOptions Load()
    {
        try
        {
            var path = GetOptionsPath();
            if (!File.Exists(path))
            {
                return MochaClientOptions.Sanitize(null);
            }

            var json = File.ReadAllText(path);
            var options = MochaClientOptions.Sanitize(JsonSerializer.Deserialize<MochaClientOptions>(json));
            // A proxy password saved before it was protected is still read as it stands.
            options.ProxyPassword = MochaCredentialProtector.Unprotect(options.ProxyPassword) ?? options.ProxyPassword;
            return options;
        }
        catch
        {
            return MochaClientOptions.Sanitize(null);
        }
    }

    /// <summary>
    /// Unlike Load, this lets I/O and serialization exceptions reach the caller.
    /// </summary>
    public static void Save(MochaClientOptions options)
    {
        var path = GetOptionsPath();
        // Creates the Mocha\Mocha Messenger folder on first save. It does nothing when the folder
        // already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Sanitize returns a clone, so protecting the password below changes only what is written.
        // The caller's instance keeps its plain proxy password.
        var sanitized = MochaClientOptions.Sanitize(options);
        // The proxy password is written protected, as the remembered sign-in password is.
        sanitized.ProxyPassword = MochaCredentialProtector.Protect(sanitized.ProxyPassword);
        var json = JsonSerializer.Serialize(sanitized, JsonOptions);
        // Replaces the whole file each time. Nothing in the old file is merged with the new
        // settings.
        File.WriteAllText(path, json);
    }

    /// <summary>
    /// Resolves to the roaming AppData folder, then Mocha\Mocha Messenger\client-options.json. Load
    /// and Save both use this path, so they always read and write the same file.
    /// </summary>
    private static string GetOptionsPath()
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Mocha",
            "Mocha Messenger");
        return Path.Combine(root, "client-options.json");
    }
}
