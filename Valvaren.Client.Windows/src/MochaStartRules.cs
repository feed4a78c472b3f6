using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Valvaren.Protocol;

namespace Valvaren.Client.Windows;

/// <summary>
/// The main window's WPF-free decisions: roster rows, legal notices, updates and the .mcl file.
/// </summary>
internal static class MochaRoster
{
    /// <summary>
    /// One row per contact id (first wins), blocked when the entry, the login's blocked ids or the options say so,
    /// status upper-cased with offline for a blank one, social handles normalised.
    /// </summary>
    public static IReadOnlyList<ContactListEntry> FromLogin(PassportMessengerLoginResponse login, IEnumerable<string> blockedContactIds)
    {
        var blocked = blockedContactIds.Concat(login.BlockedUserIds ?? []).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return (login.Contacts ?? [])
            .Where(contact => !string.IsNullOrWhiteSpace(contact.UserId))
            .DistinctBy(contact => contact.UserId, StringComparer.OrdinalIgnoreCase)
            .Select(contact => Normalize(contact) with { IsBlocked = contact.IsBlocked || blocked.Contains(contact.UserId) })
            .ToList();
    }

    public static ContactListEntry Normalize(ContactListEntry contact) => contact with
    {
        Status = string.IsNullOrWhiteSpace(contact.Status) ? "FLN" : contact.Status.Trim().ToUpperInvariant(),
        SocialHandles = MochaSocialHandleCatalog.Normalize(contact.SocialHandles)
    };
}

internal enum MochaLegalNoticeAction
{
    None,
    /// <summary>The current documents were accepted while still upcoming; only record them.</summary>
    RecordCurrent,
    ShowCurrent,
    ShowUpcoming
}

internal static class MochaLegalNotices
{
    /// <summary>
    /// Revision and text together, so a revision that becomes current keeps the fingerprint it had
    /// as the upcoming one. A missing document has the empty fingerprint.
    /// </summary>
    public static string Fingerprint(string? revision, string? text)
    {
        if (string.IsNullOrWhiteSpace(revision) && string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"{revision?.Trim()}\n{text?.Trim()}")));
    }

    public static MochaLegalNoticeAction Decide(MessengerLegalDocumentsResponse documents, MochaClientOptions options)
    {
        var eula = Fingerprint(documents.EulaRevision, documents.EulaText);
        var privacy = Fingerprint(documents.PrivacyPolicyRevision, documents.PrivacyPolicyText);
        var eulaChanged = eula != options.LastNotifiedEulaFingerprint;
        var privacyChanged = privacy != options.LastNotifiedPrivacyPolicyFingerprint;
        if (eulaChanged || privacyChanged)
        {
            var acceptedAhead = (!eulaChanged || eula == options.LastUpcomingAcceptedEulaFingerprint)
                                && (!privacyChanged || privacy == options.LastUpcomingAcceptedPrivacyPolicyFingerprint);
            return acceptedAhead ? MochaLegalNoticeAction.RecordCurrent : MochaLegalNoticeAction.ShowCurrent;
        }

        var upcomingEula = Fingerprint(documents.ScheduledEulaRevision, documents.ScheduledEulaText);
        var upcomingPrivacy = Fingerprint(documents.ScheduledPrivacyPolicyRevision, documents.ScheduledPrivacyPolicyText);
        var upcomingIsNew =
            (upcomingEula.Length > 0 && upcomingEula != eula && upcomingEula != options.LastUpcomingNotifiedEulaFingerprint)
            || (upcomingPrivacy.Length > 0 && upcomingPrivacy != privacy && upcomingPrivacy != options.LastUpcomingNotifiedPrivacyPolicyFingerprint);
        return upcomingIsNew ? MochaLegalNoticeAction.ShowUpcoming : MochaLegalNoticeAction.None;
    }

    public static void RecordCurrent(MochaClientOptions options, MessengerLegalDocumentsResponse documents)
    {
        options.LastNotifiedEulaFingerprint = Fingerprint(documents.EulaRevision, documents.EulaText);
        options.LastNotifiedPrivacyPolicyFingerprint = Fingerprint(documents.PrivacyPolicyRevision, documents.PrivacyPolicyText);
    }

    /// <summary>
    /// Later only stops the reminder for this revision; the notice comes back when it takes effect.
    /// </summary>
    public static void RecordUpcoming(MochaClientOptions options, MessengerLegalDocumentsResponse documents, bool accepted)
    {
        options.LastUpcomingNotifiedEulaFingerprint = Fingerprint(documents.ScheduledEulaRevision, documents.ScheduledEulaText);
        options.LastUpcomingNotifiedPrivacyPolicyFingerprint = Fingerprint(documents.ScheduledPrivacyPolicyRevision, documents.ScheduledPrivacyPolicyText);
        if (accepted)
        {
            options.LastUpcomingAcceptedEulaFingerprint = options.LastUpcomingNotifiedEulaFingerprint;
            options.LastUpcomingAcceptedPrivacyPolicyFingerprint = options.LastUpcomingNotifiedPrivacyPolicyFingerprint;
        }
    }
}

internal enum MochaUpdateAction
{
    None,
    Install,
    Defer,
    Exit
}

internal static class MochaUpdateRules
{
    public static string GetCategory(UpdateManifestResponse manifest) => manifest.Mandatory ? "Mandatory" : "Recommended";

    /// <summary>
    /// A mandatory update cannot be passed: anything but installing ends the program.
    /// </summary>
    public static MochaUpdateAction Decide(UpdatePromptDecision decision, bool mandatory) => decision switch
    {
        UpdatePromptDecision.InstallNow => MochaUpdateAction.Install,
        _ when mandatory => MochaUpdateAction.Exit,
        UpdatePromptDecision.Defer => MochaUpdateAction.Defer,
        _ => MochaUpdateAction.None
    };
}

internal static class MochaContactListFile
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Contacts are written by username (ids belong to one service); groups come from the options,
    /// keyed by username.
    /// </summary>
    public static string Write(IEnumerable<(string Username, string DisplayName, string Alias)> contacts, MochaClientOptions options)
    {
        var document = new SavedContactListDocument
        {
            Categories = options.ContactCategoryNames.ToList(),
            Contacts = contacts.Select(contact => new SavedContactListEntry
            {
                Username = contact.Username,
                DisplayName = contact.DisplayName,
                Alias = contact.Alias,
                Groups = options.ContactGroups.TryGetValue(contact.Username, out var groups) ? groups.ToList() : []
            }).ToList()
        };
        return JsonSerializer.Serialize(document, JsonOptions);
    }

    /// <summary>
    /// Reads a saved list and merges its categories and groups into the options; returns the
    /// usernames to add. Throws InvalidDataException for a file of another format or a newer version.
    /// </summary>
    public static IReadOnlyList<string> Read(string json, MochaClientOptions options)
    {
        var document = JsonSerializer.Deserialize<SavedContactListDocument>(json);
        if (document is null || document.Format != new SavedContactListDocument().Format || document.Version > 1)
        {
            throw new InvalidDataException("This file is not a Mocha Messenger contact list.");
        }

        var usernames = new List<string>();
        foreach (var entry in document.Contacts ?? [])
        {
            if (string.IsNullOrWhiteSpace(entry.Username) || usernames.Contains(entry.Username.Trim(), StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            usernames.Add(entry.Username.Trim());
            if (entry.Groups is { Count: > 0 })
            {
                options.ContactGroups[entry.Username.Trim()] = entry.Groups.ToList();
            }
        }

        options.ContactCategoryNames = options.ContactCategoryNames.Union(document.Categories ?? [], StringComparer.OrdinalIgnoreCase).ToList();
        return usernames;
    }
}
