/*
 * Shows saved alerts newest first, with a type filter and a details pane for the selected alert.
 * Incoming entries are turned once into display items kept in a master collection. Each filter
 * change builds a new filtered list that becomes the list view's source. A selection change, made
 * by the user or by the filter step picking the first row, fills the title, meta and body fields.
 * Clearing history asks for confirmation and then runs a callback from the caller; the shown list
 * changes only when ReplaceEntries is called again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Valvaren.Client.Windows;

public partial class AlertHistoryWindow : Window
{
    /// <summary>
    /// Callback run after the user confirms clearing; a null argument is replaced by a no-op, so
    /// the click handler can call it without a check.
    /// </summary>
    private readonly System.Action _clearHistoryAction;
    /// <summary>
    /// Master list of every converted entry; the list view usually shows a filtered copy of it
    /// rather than this collection.
    /// </summary>
    private readonly ObservableCollection<AlertHistoryListItem> _items = new();
    /// <summary>
    /// Guards the selection handlers against events raised while InitializeComponent is still
    /// building the controls.
    /// </summary>
    private bool _isUiReady;

    public AlertHistoryWindow(IReadOnlyList<MochaAlertHistoryEntry> entries, System.Action clearHistoryAction)
    {
        InitializeComponent();
        _clearHistoryAction = clearHistoryAction ?? (() => { });
        HistoryListView.ItemsSource = _items;
        // The ready flag is set once every control exists and before the first load, so the
        // first alert's selection fills the details pane.
        _isUiReady = true;
        ReplaceEntries(entries);
        ApplyFilter();
    }

    /// <summary>
    /// Rebuilds the master list from scratch: null entries are dropped and the rest are sorted
    /// newest first by their Unix timestamp, then the current filter is applied again.
    /// </summary>
    public void ReplaceEntries(IReadOnlyList<MochaAlertHistoryEntry> entries)
    {
        _items.Clear();
        foreach (var entry in (entries ?? Array.Empty<MochaAlertHistoryEntry>())
                     .Where(entry => entry is not null)
                     .OrderByDescending(entry => entry.CreatedUnixSeconds)
                     .Select(AlertHistoryListItem.FromEntry))
        {
            _items.Add(entry);
        }

        ApplyFilter();
    }

    private void FilterBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_isUiReady)
        {
            return;
        }

        ApplyFilter();
    }

    /// <summary>
    /// Setting SelectedIndex in ApplyFilter also lands here, so the details pane follows the filter
    /// without a separate update.
    /// </summary>
    private void HistoryListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_isUiReady)
        {
            return;
        }

        var selected = HistoryListView.SelectedItem as AlertHistoryListItem;
        // A null selection resets the pane to its prompt text.
        if (selected is null)
        {
            SelectedTitleText.Text = "Select an alert to read the full details.";
            SelectedMetaText.Text = string.Empty;
            SelectedBodyTextBox.Text = string.Empty;
            return;
        }

        SelectedTitleText.Text = selected.Title;
        SelectedMetaText.Text = $"{selected.TypeLabel} from {selected.SenderLabel} on {selected.DisplayTime}";
        SelectedBodyTextBox.Text = selected.Body;
    }

    private void ClearHistoryButton_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(
            this,
            "Clear the saved alert history from this copy of Mocha Messenger?",
            "Mocha Messenger",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        // Only the callback is run here; the items shown stay as they are until new entries are
        // passed to ReplaceEntries.
        _clearHistoryAction();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void ApplyFilter()
    {
        if (!_isUiReady
            && (FilterBox is null || HistoryListView is null || EmptyStateText is null || SelectedTitleText is null || SelectedMetaText is null || SelectedBodyTextBox is null))
        {
            return;
        }

        // Reads the filter from the selected item's Tag; with no selection or no tag it falls back
        // to "all".
        var selectedFilter = (FilterBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "all";
        // Under the "all" filter every item is shown. Items of an unknown kind get FilterKey
        // "all", so a specific filter such as "message" hides them.
        var filtered = _items
            .Where(item => string.Equals(selectedFilter, "all", StringComparison.OrdinalIgnoreCase)
                || string.Equals(item.FilterKey, selectedFilter, StringComparison.OrdinalIgnoreCase))
            .ToList();

        HistoryListView.ItemsSource = filtered;
        EmptyStateText.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        if (filtered.Count == 0)
        {
            HistoryListView.SelectedItem = null;
            SelectedTitleText.Text = "Select an alert to read the full details.";
            SelectedMetaText.Text = string.Empty;
            SelectedBodyTextBox.Text = string.Empty;
            return;
        }

        // A selection that is still in the filtered list is kept. Otherwise the first, newest row
        // is selected.
        if (HistoryListView.SelectedItem is not AlertHistoryListItem existing || !filtered.Contains(existing))
        {
            HistoryListView.SelectedIndex = 0;
        }
    }

    private sealed class AlertHistoryListItem
    {
        public required string FilterKey { get; init; }
        public required string TypeLabel { get; init; }
        public required string SenderLabel { get; init; }
        public required string Title { get; init; }
        public required string Body { get; init; }
        public required string DisplayTime { get; init; }
        public required string Summary { get; init; }

        public static AlertHistoryListItem FromEntry(MochaAlertHistoryEntry entry)
        {
            var createdAt = DateTimeOffset.FromUnixTimeSeconds(entry.CreatedUnixSeconds).ToLocalTime();
            // Kind is trimmed and lower-cased before matching, so " Message " counts as "message";
            // a blank kind becomes "other" and falls to the default branches.
            var kind = string.IsNullOrWhiteSpace(entry.Kind) ? "other" : entry.Kind.Trim().ToLowerInvariant();
            var title = string.IsNullOrWhiteSpace(entry.Title) ? "Mocha Messenger alert" : entry.Title.Trim();
            var body = entry.Body ?? string.Empty;
            var senderLabel = string.IsNullOrWhiteSpace(entry.SenderLabel) ? "Mocha Messenger" : entry.SenderLabel.Trim();
            var filterKey = kind switch
            {
                "message" => "message",
                "invite" => "invite",
                "administration" => "administration",
                "summary" or "message-summary" => "summary",
                _ => "all"
            };
            var typeLabel = kind switch
            {
                "message" => "Missed message",
                "invite" => "Invitation",
                "administration" => "Administration",
                "summary" or "message-summary" => "Summary",
                _ => "Alert"
            };
            // Each "\r\n" is replaced first so it becomes one space, not two, and the preview
            // stays on a single line.
            var summary = body.Replace("\r\n", " ", StringComparison.Ordinal).Replace('\r', ' ').Replace('\n', ' ').Trim();
            // Previews over 72 characters keep their first 69 and gain "...", so a 100-character
            // body gives exactly 72 characters.
            if (summary.Length > 72)
            {
                summary = summary[..69] + "...";
            }

            return new AlertHistoryListItem
            {
                FilterKey = filterKey,
                TypeLabel = typeLabel,
                SenderLabel = senderLabel,
                Title = title,
                Body = body,
                DisplayTime = createdAt.ToString("MMM d, yyyy h:mm tt"),
                Summary = summary
            };
        }
    }
}
