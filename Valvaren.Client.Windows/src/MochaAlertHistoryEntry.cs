/*
 * Immutable data record for a single entry in the alert history.
 */
namespace Valvaren.Client.Windows;

/// <summary>
/// Record equality compares all six values, so identical entries are equal.
/// </summary>
public sealed record MochaAlertHistoryEntry(
    string EntryId,
    string Kind,
    string SenderLabel,
    string Title,
    string Body,
    long CreatedUnixSeconds);
