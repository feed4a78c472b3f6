/*
 * Asks the user for a target, either a contact picked from a list on tab 0 or an identifier typed
 * on tab 1, and exposes it through SelectedIdentifier after a true dialog result. Each tab, list
 * or text change reruns RefreshOkState, which enables OK only when the current tab holds a usable
 * value. Submit applies the same tests, so OK and a double-click on a contact share one path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Valvaren.Client.Windows;

public partial class ActionTargetDialog : Window
{
    /// <summary>
    /// Set only at the end of the constructor, so RefreshOkState ignores the change events raised
    /// while the window is still being filled in.
    /// </summary>
    private bool _uiReady;

    public ActionTargetDialog(
        string title,
        string myContactsDescription,
        string otherDescription,
        IEnumerable<RosterEntry> contacts)
    {
        InitializeComponent();

        DialogTitleText.Text = title;
        MyContactsDescriptionText.Text = myContactsDescription;
        OtherDescriptionText.Text = otherDescription;
        // Null entries are dropped, and a null PrimaryName sorts as an empty string, so unnamed
        // contacts come first; case is ignored.
        var orderedContacts = contacts
            .Where(contact => contact is not null)
            .OrderBy(contact => contact.PrimaryName ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ToList();
        ContactsList.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<RosterEntry>(orderedContacts);
        ModeTabs.SelectedIndex = 0;
        _uiReady = true;
        RefreshOkState();
    }

    public string? SelectedIdentifier { get; private set; }

    private void ModeTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RefreshOkState();
    }

    private void ContactsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RefreshOkState();
    }

    private void ContactsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ModeTabs.SelectedIndex == 0 && ContactsList.SelectedItem is RosterEntry)
        {
            Submit();
        }
    }

    private void OtherIdentifierBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        RefreshOkState();
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        Submit();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Submit()
    {
        if (ModeTabs.SelectedIndex == 0 && ContactsList.SelectedItem is RosterEntry selectedContact)
        {
            SelectedIdentifier = selectedContact.UserId;
            DialogResult = true;
            Close();
            return;
        }

        // Typed text is trimmed before use, while whitespace-only input leaves the dialog open
        // with no result.
        if (ModeTabs.SelectedIndex == 1 && !string.IsNullOrWhiteSpace(OtherIdentifierBox.Text))
        {
            SelectedIdentifier = OtherIdentifierBox.Text.Trim();
            DialogResult = true;
            Close();
        }
    }

    private void RefreshOkState()
    {
        if (!_uiReady || OkButton is null || ModeTabs is null || ContactsList is null || OtherIdentifierBox is null)
        {
            return;
        }

        // Any tab index other than 0 or 1 keeps OK disabled.
        OkButton.IsEnabled = ModeTabs.SelectedIndex switch
        {
            0 => ContactsList.SelectedItem is RosterEntry,
            1 => !string.IsNullOrWhiteSpace(OtherIdentifierBox.Text),
            _ => false
        };
    }
}
