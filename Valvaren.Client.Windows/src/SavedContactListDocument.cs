/*
 * Data shapes for an exported contact list: a format tag, a version, an export time in UTC Unix
 * seconds taken at construction, the category names, and each contact's username, display name,
 * alias and groups.
 */
using System;
using System.Collections.Generic;

namespace Valvaren.Client.Windows;

public sealed class SavedContactListDocument
{
    public string Format { get; set; } = "MochaMessengerContactList";

    public int Version { get; set; } = 1;

    public long ExportedUnixSeconds { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public List<string> Categories { get; set; } = [];

    public List<SavedContactListEntry> Contacts { get; set; } = [];
}

public sealed class SavedContactListEntry
{
    public string Username { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string Alias { get; set; } = string.Empty;

    public List<string> Groups { get; set; } = [];
}
