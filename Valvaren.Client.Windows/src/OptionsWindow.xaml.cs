/*
 * Lets the user edit a sanitized copy of the client options and returns the result to the caller
 * through SavedOptions once OK succeeds. The constructor builds a working copy, splits the roster
 * into allowed and blocked contacts, and loads every control. Handlers then change either the
 * controls, the font fields of the working copy, or the two contact collections.
 * BuildOptionsFromView merges all three sources into a new sanitized options object. It is used
 * both for the live connection summary and on OK, where the proxy fields are compared with
 * OriginalOptions to set ConnectionSettingsChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Valvaren.Protocol;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace Valvaren.Client.Windows;

public partial class OptionsWindow : Window
{
    /// <summary>
    /// Holds every value that has no control in this window, plus the font choice made through the
    /// font dialog. BuildOptionsFromView copies these fields forward, and it also supplies the
    /// fallback when the inactive-minutes text does not parse.
    /// </summary>
    private readonly MochaClientOptions _workingCopy;
    /// <summary>
    /// Optional source for the reverse contact list; when null the View List button stays disabled.
    /// </summary>
    private readonly Func<Task<IReadOnlyList<PrivacyViewerEntry>>>? _privacyViewersLoader;
    private readonly bool _isCurrentlyConnected;
    /// <summary>
    /// Together with _blockedContacts this splits the contact choices, and each choice sits in
    /// exactly one of the two collections. On save, BlockedContactIds is rebuilt only from
    /// _blockedContacts.
    /// </summary>
    private readonly ObservableCollection<PrivacyContactChoice> _allowContacts = new();
    private readonly ObservableCollection<PrivacyContactChoice> _blockedContacts = new();

    public OptionsWindow(MochaClientOptions options, IEnumerable<RosterEntry> contacts, int initialTabIndex = 0, Func<Task<IReadOnlyList<PrivacyViewerEntry>>>? privacyViewersLoader = null, bool isCurrentlyConnected = false)
    {
        InitializeComponent();
        // Sanitizing here puts OriginalOptions in the same normalized form as SavedOptions, which
        // BuildOptionsFromView also sanitizes, so the ordinal proxy comparisons on OK are like for
        // like.
        OriginalOptions = MochaClientOptions.Sanitize(options);
        // Font edits are written to this clone rather than to OriginalOptions, which stays the
        // baseline for detecting connection changes.
        _workingCopy = OriginalOptions.Clone();
        _privacyViewersLoader = privacyViewersLoader;
        _isCurrentlyConnected = isCurrentlyConnected;

        var sharedIcon = MochaClientAssetCatalog.TryGetApplicationIconImage();
        DisplayNameIconImage.Source = sharedIcon;
        PersonalMessageIconImage.Source = sharedIcon;
        MessageTextIconImage.Source = sharedIcon;
        PhoneSettingsIconImage.Source = sharedIcon;
        PreferencesGeneralIconImage.Source = sharedIcon;
        PreferencesAlertsIconImage.Source = sharedIcon;
        PreferencesFileTransferIconImage.Source = sharedIcon;
        ConnectionSettingsIconImage.Source = sharedIcon;

        // Each roster entry shows as "PrimaryName (Username)", or just PrimaryName when Username
        // is blank. Grouping ignores case and keeps the first entry, so roster ids "Bob" and "bob"
        // yield one choice.
        var contactChoiceList = contacts
            .Select(contact => new PrivacyContactChoice(
                contact.UserId,
                string.IsNullOrWhiteSpace(contact.Username)
                    ? contact.PrimaryName
                    : $"{contact.PrimaryName} ({contact.Username})"))
            .GroupBy(choice => choice.Identifier, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();

        // A blocked id that is not in the roster gets a choice whose display text is the id
        // itself. This keeps it listed and lets it be unblocked. Without it, the id would silently
        // drop out on save, because BlockedContactIds is rebuilt from _blockedContacts.
        foreach (var blockedIdentifier in _workingCopy.BlockedContactIds)
        {
            if (!contactChoiceList.Any(choice => string.Equals(choice.Identifier, blockedIdentifier, StringComparison.OrdinalIgnoreCase)))
            {
                contactChoiceList.Add(new PrivacyContactChoice(blockedIdentifier, blockedIdentifier));
            }
        }

        // Both collections start sorted by display text ignoring case, and InsertSorted preserves
        // that order as contacts are moved.
        foreach (var contact in contactChoiceList.OrderBy(choice => choice.DisplayText, StringComparer.OrdinalIgnoreCase))
        {
            if (_workingCopy.BlockedContactIds.Contains(contact.Identifier, StringComparer.OrdinalIgnoreCase))
            {
                _blockedContacts.Add(contact);
            }
            else
            {
                _allowContacts.Add(contact);
            }
        }

        AllowListBox.ItemsSource = _allowContacts;
        BlockListBox.ItemsSource = _blockedContacts;
        ViewListButton.IsEnabled = _privacyViewersLoader is not null;
        LoadOptionsIntoView();
        // Out-of-range indexes are pulled into bounds: with 3 tabs, 7 becomes 2 and -1 becomes 0.
        // Math.Max keeps the upper bound at 0 for an empty tab control, because Math.Clamp throws
        // when max is below min.
        OptionsTabs.SelectedIndex = Math.Clamp(initialTabIndex, 0, Math.Max(OptionsTabs.Items.Count - 1, 0));
    }

    public MochaClientOptions OriginalOptions { get; }

    /// <summary>
    /// Remains a fresh default instance until OK runs; it is assigned before the folder check, so
    /// it is also set when that check fails.
    /// </summary>
    public MochaClientOptions SavedOptions { get; private set; } = new();

    /// <summary>
    /// Set only on a successful OK; true when any proxy field differs from OriginalOptions.
    /// </summary>
    public bool ConnectionSettingsChanged { get; private set; }

    /// <summary>
    /// Copies the working copy into the controls. The proxy enable state and the connection summary
    /// are refreshed last, so the summary is built from fully loaded controls.
    /// </summary>
    private void LoadOptionsIntoView()
    {
        DisplayNameBox.Text = _workingCopy.DisplayName;
        PersonalMessageBox.Text = _workingCopy.PersonalMessage;
        RefreshFontPreview();
        ShowGraphicsCheckBox.IsChecked = _workingCopy.ShowMessageGraphics;

        YouTubeHandleBox.Text = _workingCopy.YouTubeHandle;
        DiscordHandleBox.Text = _workingCopy.DiscordHandle;
        InstagramHandleBox.Text = _workingCopy.InstagramHandle;
        TikTokHandleBox.Text = _workingCopy.TikTokHandle;
        PlayStationHandleBox.Text = _workingCopy.PlayStationHandle;
        XboxLiveHandleBox.Text = _workingCopy.XboxLiveHandle;

        RunAtStartupCheckBox.IsChecked = _workingCopy.RunWhenWindowsStarts;
        RunInBackgroundCheckBox.IsChecked = _workingCopy.RunInBackground;
        ShowAwayCheckBox.IsChecked = _workingCopy.ShowAwayWhenInactive;
        // Written as plain text; BuildOptionsFromView parses it back and falls back to the working
        // copy value if the user leaves it unparseable.
        InactiveMinutesBox.Text = _workingCopy.InactiveMinutes.ToString();

        ContactAlertsCheckBox.IsChecked = _workingCopy.DisplayContactAlerts;
        MessageAlertsCheckBox.IsChecked = _workingCopy.DisplayInstantMessageAlerts;
        EmailAlertsCheckBox.IsChecked = _workingCopy.DisplayEmailAlerts;
        PlaySoundCheckBox.IsChecked = _workingCopy.PlaySoundOnActivity;
        ReceiveFolderBox.Text = _workingCopy.ReceivedFilesFolder;

        AlertWhenAddedCheckBox.IsChecked = _workingCopy.AlertWhenOthersAddMe;
        AlwaysAskPasswordCheckBox.IsChecked = _workingCopy.AlwaysAskForPassword;
        SharedComputerCheckBox.IsChecked = _workingCopy.SharedComputerHideTabs;

        UseProxyCheckBox.IsChecked = _workingCopy.UseProxyServer;
        // Falls back to the first combo item when the stored type is blank or matches no item.
        SelectComboItem(ProxyTypeBox, _workingCopy.ProxyType);
        ProxyServerBox.Text = _workingCopy.ProxyServer;
        ProxyPortBox.Text = _workingCopy.ProxyPort;
        ProxyUserIdBox.Text = _workingCopy.ProxyUserId;
        ProxyPasswordBox.Password = _workingCopy.ProxyPassword;
        RefreshProxyFields();
        RefreshConnectionSummary();
    }

    /// <summary>
    /// Shows the WinForms font dialog seeded from the working copy's font fields. On OK it writes
    /// the chosen family, size, styles, colour and description back into the working copy. This is
    /// the only place those fields are held, since no control stores them, and BuildOptionsFromView
    /// reads them from there.
    /// </summary>
    private void ChangeFontButton_Click(object sender, RoutedEventArgs e)
    {
        var currentStyle = MochaMessageFormatting.FromOptions(_workingCopy);
        // The drawing font is disposed when the handler returns, after the dialog has closed.
        using var currentFont = currentStyle.ToDrawingFont();
        using var dialog = new System.Windows.Forms.FontDialog
        {
            AllowVerticalFonts = false,
            FontMustExist = true,
            ShowColor = true,
            ShowEffects = true,
            Font = currentFont,
            Color = currentStyle.ToDrawingColor()
        };

        // Cancelling, or getting no font back, leaves the working copy and the preview unchanged.
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK || dialog.Font is null)
        {
            return;
        }

        var updatedStyle = MochaMessageFormatting.FromDialogResult(dialog.Font, dialog.Color);
        _workingCopy.MessageFontFamily = updatedStyle.FontFamilyName;
        _workingCopy.MessageFontSizePoints = updatedStyle.FontSizePoints;
        _workingCopy.MessageFontBold = updatedStyle.Bold;
        _workingCopy.MessageFontItalic = updatedStyle.Italic;
        _workingCopy.MessageFontUnderline = updatedStyle.Underline;
        _workingCopy.MessageTextColor = updatedStyle.ColorHex;
        // The description is recomputed from the new style so the stored text matches the stored
        // font fields.
        _workingCopy.MessageFontDescription = MochaMessageFormatting.ToDescription(updatedStyle);
        RefreshFontPreview();
    }

    private void SoundsButton_Click(object sender, RoutedEventArgs e)
    {
        MochaWindowsSoundEvents.OpenWindowsSoundControlPanel(this);
    }

    /// <summary>
    /// Only updates the text box; the folder is created or validated when OK is pressed.
    /// </summary>
    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Choose a folder for received files"
        };

        if (dialog.ShowDialog(this) == true)
        {
            ReceiveFolderBox.Text = dialog.FolderName;
        }
    }

    /// <summary>
    /// The button is disabled while the loader runs so clicks cannot start overlapping loads, and
    /// finally re-enables it. Because the method is async void, the catch keeps a loader failure
    /// from escaping as an unhandled exception and shows it as a warning instead.
    /// </summary>
    private async void ViewListButton_Click(object sender, RoutedEventArgs e)
    {
        if (_privacyViewersLoader is null)
        {
            return;
        }

        ViewListButton.IsEnabled = false;
        try
        {
            var viewers = await _privacyViewersLoader();
            if (viewers.Count == 0)
            {
                MessageBox.Show(this, "No other users have added you to their contact lists yet.", "Mocha Messenger", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Built from the working copy's ids, i.e. the block list as it was when the window
            // opened; moves between the list boxes are not reflected until saved.
            var blockedUserIds = _workingCopy.BlockedContactIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var viewerWindow = new PrivacyViewersWindow(viewers.Select(viewer =>
            {
                // Display name falls back to the username. For DisplayName "Amy", Username "amy"
                // the text is "Amy", because they match ignoring case. For DisplayName "Amy Lee",
                // Username "amy" it is "Amy Lee (amy)", and "Amy Lee (amy) (Blocked)" if that user
                // id is blocked.
                var displayName = string.IsNullOrWhiteSpace(viewer.DisplayName) ? viewer.Username : viewer.DisplayName;
                var baseText = string.IsNullOrWhiteSpace(viewer.Username) || string.Equals(displayName, viewer.Username, StringComparison.OrdinalIgnoreCase)
                    ? displayName
                    : $"{displayName} ({viewer.Username})";
                return blockedUserIds.Contains(viewer.UserId) ? $"{baseText} (Blocked)" : baseText;
            }).ToList())
            {
                Owner = this
            };
            viewerWindow.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Mocha Passport could not load your reverse contact list right now.\r\n\r\n{ex.Message}", "Mocha Messenger", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            ViewListButton.IsEnabled = _privacyViewersLoader is not null;
        }
    }

    /// <summary>
    /// Moves the selected blocked contact back to the allow list in sorted position; does nothing
    /// when nothing is selected. BlockButton_Click is the mirror image.
    /// </summary>
    private void AllowButton_Click(object sender, RoutedEventArgs e)
    {
        if (BlockListBox.SelectedItem is PrivacyContactChoice choice)
        {
            _blockedContacts.Remove(choice);
            InsertSorted(_allowContacts, choice);
        }
    }

    private void BlockButton_Click(object sender, RoutedEventArgs e)
    {
        if (AllowListBox.SelectedItem is PrivacyContactChoice choice)
        {
            _allowContacts.Remove(choice);
            InsertSorted(_blockedContacts, choice);
        }
    }

    /// <summary>
    /// Keeps the proxy fields' enabled state and the summary text in step with the checkbox.
    /// </summary>
    private void UseProxyCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        RefreshProxyFields();
        RefreshConnectionSummary();
    }

    /// <summary>
    /// Builds the options first so the sanitized folder path is what gets created. Any exception,
    /// whatever the path problem, shows a warning and leaves the window open without setting
    /// DialogResult.
    /// </summary>
    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        SavedOptions = BuildOptionsFromView();
        try
        {
            Directory.CreateDirectory(SavedOptions.ReceivedFilesFolder);
        }
        catch
        {
            MessageBox.Show(this, "The receive-files folder could not be created. Choose a different folder and try again.", "Mocha Messenger", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Only proxy settings count as connection changes. Ordinal comparison means a change in
        // letter case alone, such as in the server name, still counts.
        ConnectionSettingsChanged =
            SavedOptions.UseProxyServer != OriginalOptions.UseProxyServer ||
            !string.Equals(SavedOptions.ProxyType, OriginalOptions.ProxyType, StringComparison.Ordinal) ||
            !string.Equals(SavedOptions.ProxyServer, OriginalOptions.ProxyServer, StringComparison.Ordinal) ||
            !string.Equals(SavedOptions.ProxyPort, OriginalOptions.ProxyPort, StringComparison.Ordinal) ||
            !string.Equals(SavedOptions.ProxyUserId, OriginalOptions.ProxyUserId, StringComparison.Ordinal) ||
            !string.Equals(SavedOptions.ProxyPassword, OriginalOptions.ProxyPassword, StringComparison.Ordinal);

        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void HelpButton_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(this,
            "These options mirror the classic MSN Messenger layout. Proxy settings apply on the next sign-in, and Sounds opens Windows Program Events so you can assign custom Mocha Messenger sounds.",
            "Mocha Messenger",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Disabled proxy fields keep their text, and BuildOptionsFromView still saves it even when the
    /// proxy is off.
    /// </summary>
    private void RefreshProxyFields()
    {
        var enabled = UseProxyCheckBox.IsChecked == true;
        ProxyTypeBox.IsEnabled = enabled;
        ProxyServerBox.IsEnabled = enabled;
        ProxyPortBox.IsEnabled = enabled;
        ProxyUserIdBox.IsEnabled = enabled;
        ProxyPasswordBox.IsEnabled = enabled;
    }

    /// <summary>
    /// Builds a complete sanitized options object from the controls just to produce the summary
    /// text.
    /// </summary>
    private void RefreshConnectionSummary()
    {
        ConnectionSummaryText.Text = BuildOptionsFromView().GetConnectionSummary(_isCurrentlyConnected);
    }

    /// <summary>
    /// Produces a new options object from the controls, plus the working copy for everything else.
    /// A property left out of this initializer takes its default value on save. List and dictionary
    /// values are copied with ToList so the result does not share those collections with the
    /// working copy. Null group member lists and a null alert history become empty lists.
    /// </summary>
    private MochaClientOptions BuildOptionsFromView()
    {
        var selectedProxyType = (ProxyTypeBox.SelectedItem as ComboBoxItem)?.Content?.ToString();
        int inactiveMinutes;
        // Non-numeric text such as "ten" keeps the working copy's value. A number that parses is
        // passed on as typed, to whatever Sanitize does with it.
        if (!int.TryParse(InactiveMinutesBox.Text.Trim(), out inactiveMinutes))
        {
            inactiveMinutes = _workingCopy.InactiveMinutes;
        }

        var updated = new MochaClientOptions
        {
            DisplayName = DisplayNameBox.Text,
            ProfileUsername = _workingCopy.ProfileUsername,
            PersonalMessage = PersonalMessageBox.Text,
            MessageFontDescription = _workingCopy.MessageFontDescription,
            MessageFontFamily = _workingCopy.MessageFontFamily,
            MessageFontSizePoints = _workingCopy.MessageFontSizePoints,
            MessageFontBold = _workingCopy.MessageFontBold,
            MessageFontItalic = _workingCopy.MessageFontItalic,
            MessageFontUnderline = _workingCopy.MessageFontUnderline,
            MessageTextColor = _workingCopy.MessageTextColor,
            ShowMessageGraphics = ShowGraphicsCheckBox.IsChecked == true,
            CountryRegion = _workingCopy.CountryRegion,
            HomeAreaCode = _workingCopy.HomeAreaCode,
            HomePhoneNumber = _workingCopy.HomePhoneNumber,
            WorkAreaCode = _workingCopy.WorkAreaCode,
            WorkPhoneNumber = _workingCopy.WorkPhoneNumber,
            MobileAreaCode = _workingCopy.MobileAreaCode,
            MobilePhoneNumber = _workingCopy.MobilePhoneNumber,
            YouTubeHandle = YouTubeHandleBox.Text,
            DiscordHandle = DiscordHandleBox.Text,
            InstagramHandle = InstagramHandleBox.Text,
            TikTokHandle = TikTokHandleBox.Text,
            PlayStationHandle = PlayStationHandleBox.Text,
            XboxLiveHandle = XboxLiveHandleBox.Text,
            RunWhenWindowsStarts = RunAtStartupCheckBox.IsChecked == true,
            RunInBackground = RunInBackgroundCheckBox.IsChecked == true,
            ShowAwayWhenInactive = ShowAwayCheckBox.IsChecked == true,
            InactiveMinutes = inactiveMinutes,
            DisplayContactAlerts = ContactAlertsCheckBox.IsChecked == true,
            DisplayInstantMessageAlerts = MessageAlertsCheckBox.IsChecked == true,
            DisplayEmailAlerts = EmailAlertsCheckBox.IsChecked == true,
            PlaySoundOnActivity = PlaySoundCheckBox.IsChecked == true,
            ReceivedFilesFolder = ReceiveFolderBox.Text,
            PreferredCameraName = _workingCopy.PreferredCameraName,
            PreferredMicrophoneName = _workingCopy.PreferredMicrophoneName,
            PreferredSpeakerName = _workingCopy.PreferredSpeakerName,
            UseHeadphonesForTuning = _workingCopy.UseHeadphonesForTuning,
            SpeakerTestVolumePercent = _workingCopy.SpeakerTestVolumePercent,
            MicrophoneAdjustmentPercent = _workingCopy.MicrophoneAdjustmentPercent,
            HasCompletedAudioVideoTuningWizard = _workingCopy.HasCompletedAudioVideoTuningWizard,
            SuppressConversationLinkWarning = _workingCopy.SuppressConversationLinkWarning,
            UseWindowsColorScheme = _workingCopy.UseWindowsColorScheme,
            ActiveEmoticonPackSourceKey = _workingCopy.ActiveEmoticonPackSourceKey,
            UseRenderSafeUiMode = _workingCopy.UseRenderSafeUiMode,
            HasPromptedForMepAssociation = _workingCopy.HasPromptedForMepAssociation,
            HasPrunedLegacyBundledAquaPack = _workingCopy.HasPrunedLegacyBundledAquaPack,
            LastNotifiedEulaFingerprint = _workingCopy.LastNotifiedEulaFingerprint,
            LastNotifiedPrivacyPolicyFingerprint = _workingCopy.LastNotifiedPrivacyPolicyFingerprint,
            LastUpcomingNotifiedEulaFingerprint = _workingCopy.LastUpcomingNotifiedEulaFingerprint,
            LastUpcomingNotifiedPrivacyPolicyFingerprint = _workingCopy.LastUpcomingNotifiedPrivacyPolicyFingerprint,
            LastUpcomingAcceptedEulaFingerprint = _workingCopy.LastUpcomingAcceptedEulaFingerprint,
            LastUpcomingAcceptedPrivacyPolicyFingerprint = _workingCopy.LastUpcomingAcceptedPrivacyPolicyFingerprint,
            BlockedContactIds = _blockedContacts.Select(choice => choice.Identifier).ToList(),
            AlertWhenOthersAddMe = AlertWhenAddedCheckBox.IsChecked == true,
            AlwaysAskForPassword = AlwaysAskPasswordCheckBox.IsChecked == true,
            SharedComputerHideTabs = SharedComputerCheckBox.IsChecked == true,
            UseProxyServer = UseProxyCheckBox.IsChecked == true,
            ProxyType = selectedProxyType ?? "SOCKS Version 4",
            ProxyServer = ProxyServerBox.Text,
            ProxyPort = ProxyPortBox.Text,
            ProxyUserId = ProxyUserIdBox.Text,
            ProxyPassword = ProxyPasswordBox.Password,
            RecentSignInAddresses = _workingCopy.RecentSignInAddresses.ToList(),
            AutoSignInEnabled = _workingCopy.AutoSignInEnabled,
            AutoSignInAddress = _workingCopy.AutoSignInAddress,
            ProtectedAutoSignInPassword = _workingCopy.ProtectedAutoSignInPassword,
            ContactSortMode = _workingCopy.ContactSortMode,
            ContactCategoryNames = _workingCopy.ContactCategoryNames.ToList(),
            ContactGroups = _workingCopy.ContactGroups.ToDictionary(
                pair => pair.Key,
                pair => (pair.Value ?? new List<string>()).ToList(),
                StringComparer.OrdinalIgnoreCase),
            AlertHistory = (_workingCopy.AlertHistory ?? new List<MochaAlertHistoryEntry>()).ToList()
        };

        // Sanitizing here makes both the summary and SavedOptions use normalized values.
        return MochaClientOptions.Sanitize(updated);
    }

    /// <summary>
    /// Renders the description text itself in the chosen family, size, weight, style, decorations
    /// and colour as a live preview.
    /// </summary>
    private void RefreshFontPreview()
    {
        var style = MochaMessageFormatting.FromOptions(_workingCopy);
        FontDescriptionText.Text = MochaMessageFormatting.ToDescription(style);
        FontDescriptionText.FontFamily = style.WpfFontFamily;
        FontDescriptionText.FontSize = style.FontSizeDip;
        FontDescriptionText.FontWeight = style.WpfFontWeight;
        FontDescriptionText.FontStyle = style.WpfFontStyle;
        FontDescriptionText.TextDecorations = style.WpfTextDecorations;
        FontDescriptionText.Foreground = style.ForegroundBrush;
    }

    /// <summary>
    /// Linear scan to the first item that does not sort before the new one, ignoring case.
    /// Inserting "bob" into ["Amy", "Carl"] stops at index 1. An equal display text is inserted
    /// before the existing entry.
    /// </summary>
    private static void InsertSorted(ObservableCollection<PrivacyContactChoice> collection, PrivacyContactChoice item)
    {
        var index = 0;
        while (index < collection.Count && string.Compare(collection[index].DisplayText, item.DisplayText, StringComparison.OrdinalIgnoreCase) < 0)
        {
            index++;
        }

        collection.Insert(index, item);
    }

    /// <summary>
    /// Matches item content to the value ignoring case; a blank or unmatched value selects index 0.
    /// </summary>
    private static void SelectComboItem(ComboBox comboBox, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            comboBox.SelectedIndex = 0;
            return;
        }

        foreach (var item in comboBox.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Content?.ToString(), value, StringComparison.OrdinalIgnoreCase))
            {
                comboBox.SelectedItem = item;
                return;
            }
        }

        comboBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Record equality compares both Identifier and DisplayText; ObservableCollection.Remove relies
    /// on this to find the selected choice.
    /// </summary>
    private sealed record PrivacyContactChoice(string Identifier, string DisplayText);
}
