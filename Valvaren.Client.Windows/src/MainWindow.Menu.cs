/*
 * Runs the main window's menu commands and background behaviour. A tray icon shows the user's own
 * status, and closing the window hides it when background mode is on. A 15-second timer reads the
 * system's last-input time to switch between Online and Away. The proxy options are turned into
 * settings for the Passport client and the service connection. The file also covers the update,
 * legal-notice and service-status flows against Passport, plus saving and importing the contact
 * list. Option dialogs work on copies, and only their changes are merged back into _options and
 * saved, so values recorded meanwhile are kept.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Valvaren.Protocol;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace Valvaren.Client.Windows;

/// <summary>
/// The menu's windows and services: options, media setup, emoticons, alerts, updates, legal
/// notices, service status, the saved contact list, and the background options.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// The per-user Run key, so no machine-wide rights are needed to start the program with
    /// Windows.
    /// </summary>
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "Mocha Messenger";
    /// <summary>
    /// Polled every 15 seconds, so switching to Away or back to Online can lag real input by up to
    /// that long.
    /// </summary>
    private readonly DispatcherTimer _inactivityTimer = new() { Interval = TimeSpan.FromSeconds(15) };
    private Forms.NotifyIcon? _trayIcon;
    private bool _isExiting;
    /// <summary>
    /// Set only when this timer itself changed Online to Away; it is the only case in which the
    /// timer restores Online.
    /// </summary>
    private bool _awayBecauseInactive;

    /// <summary>
    /// Matches the layout user32 expects; cbSize must hold the struct's size before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO
    {
        public uint cbSize;
        /// <summary>
        /// Tick count, in milliseconds, of the last keyboard or mouse input.
        /// </summary>
        public uint dwTime;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyIcon(IntPtr icon);

    /// <summary>
    /// Wires the window's close events, starts the inactivity timer and brings the Run key and tray
    /// icon in line with the loaded options.
    /// </summary>
    private void InitializeBackgroundMode()
    {
        // With RunInBackground, closing the window only hides it; the tray icon brings it back.
        Closing += (_, e) =>
        {
            // When the program is not exiting and background mode is on, the close is cancelled
            // and the window only hides; otherwise it closes normally.
            if (!_isExiting && _options.RunInBackground)
            {
                e.Cancel = true;
                Hide();
                RefreshTrayIcon();
            }
        };
        // A close that got past the Closing handler without _isExiting set still ends the whole
        // program.
        Closed += (_, _) =>
        {
            if (!_isExiting)
            {
                ExitProgram();
            }
        };
        _inactivityTimer.Tick += InactivityTimer_Tick;
        _inactivityTimer.Start();
        ApplyRunWhenWindowsStarts();
        RefreshTrayIcon();
    }

    /// <summary>
    /// Restores a hidden or minimised window and brings it to the front; used by both the tray menu
    /// and a double-click.
    /// </summary>
    private void ShowFromTray()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// The tray icon is the tray base with the own status drawn over its lower right corner.
    /// </summary>
    private void RefreshTrayIcon()
    {
        // When background mode is off or the program is exiting, the tray icon is removed, so
        // calling this after each options change also takes the icon away.
        if (!_options.RunInBackground || _isExiting)
        {
            _trayIcon?.Dispose();
            _trayIcon = null;
            return;
        }

        // The icon and its menu are built once; later calls only redraw the image and tooltip.
        if (_trayIcon is null)
        {
            _trayIcon = new Forms.NotifyIcon { Text = "Mocha Messenger", Visible = true, ContextMenuStrip = new Forms.ContextMenuStrip() };
            _trayIcon.ContextMenuStrip.Items.Add("Open Mocha Messenger", null, (_, _) => ShowFromTray());
            _trayIcon.ContextMenuStrip.Items.Add("Exit", null, (_, _) => ExitProgram());
            _trayIcon.DoubleClick += (_, _) => ShowFromTray();
        }

        using var applicationIcon = Drawing.SystemIcons.Application.ToBitmap();
        // Without a tray base asset, the system application icon scaled to 16x16 is used as the
        // base.
        using var tray = MochaClientAssetCatalog.TryLoadTrayBaseBitmap(16) ?? new Drawing.Bitmap(applicationIcon, 16, 16);
        using (var status = MochaClientAssetCatalog.TryLoadStatusBitmap(_myStatus, IsSignedIn, false, 9))
        {
            if (status is not null)
            {
                using var graphics = Drawing.Graphics.FromImage(tray);
                // A 9x9 status at (7,7) covers pixels 7 to 15, the lower right corner of the 16x16
                // base.
                graphics.DrawImage(status, 7, 7, 9, 9);
            }
        }

        // The icon is cloned from the handle so the handle can be destroyed at once; the old icon
        // is disposed only after the new one is in place.
        var handle = tray.GetHicon();
        var previous = _trayIcon.Icon;
        _trayIcon.Icon = (Drawing.Icon)Drawing.Icon.FromHandle(handle).Clone();
        DestroyIcon(handle);
        previous?.Dispose();
        _trayIcon.Text = IsSignedIn ? $"Mocha Messenger - {_options.DisplayName}" : "Mocha Messenger";
    }

    /// <summary>
    /// Writes the quoted executable path plus the service arguments when the option is on, and
    /// removes the value otherwise.
    /// </summary>
    private void ApplyRunWhenWindowsStarts()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            if (_options.RunWhenWindowsStarts && Environment.ProcessPath is { } executable)
            {
                key.SetValue(RunValueName, $"\"{executable}\" {_startup.ServiceArguments}");
            }
            else
            {
                // The false argument makes a missing value no error, so turning the option off
                // twice is harmless.
                key.DeleteValue(RunValueName, false);
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
        }
    }

    /// <summary>
    /// Shows Away after the inactive minutes without input, and Online again at the next input,
    /// only when Online was what the user had chosen.
    /// </summary>
    private async void InactivityTimer_Tick(object? sender, EventArgs e)
    {
        // Presence is only changed while signed in; the timer keeps running and checks again on
        // the next tick.
        if (!IsSignedIn)
        {
            return;
        }

        var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        if (!GetLastInputInfo(ref info))
        {
            return;
        }

        // The unchecked uint subtraction survives the 32-bit tick counter wrapping: a tick count
        // of 100 against dwTime 4294967000 gives 396 ms.
        var idle = TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.dwTime));
        var inactive = idle >= TimeSpan.FromMinutes(_options.InactiveMinutes);
        // Only an Online status the user chose becomes Away, so Busy or another chosen status is
        // never overridden.
        if (!_awayBecauseInactive && inactive && _options.ShowAwayWhenInactive && _myStatus == "NLN")
        {
            await SetPresenceAsync("AWY");
            _awayBecauseInactive = true;
        }
        else if (_awayBecauseInactive && !inactive)
        {
            _awayBecauseInactive = false;
            await SetPresenceAsync("NLN");
        }
    }

    /// <summary>
    /// The proxy from the options, for the Passport client (HttpClient speaks SOCKS 4, SOCKS 5 and HTTP).
    /// </summary>
    private IWebProxy? CreateProxy()
    {
        // Both proxy builders share one source, so the Passport client and the service connection
        // use the same server and port.
        if (CreateServiceProxy() is not { } settings)
        {
            return null;
        }

        // Any ProxyType other than SOCKS 5 or HTTP, including an unknown one, is treated as SOCKS
        // 4.
        var scheme = settings.ProxyType switch
        {
            "SOCKS Version 5" => "socks5",
            "HTTP" => "http",
            _ => "socks4"
        };
        var proxy = new WebProxy($"{scheme}://{settings.Server}:{settings.Port}");
        // Credentials are attached only when a user id is given; the password alone is ignored.
        if (!string.IsNullOrWhiteSpace(settings.UserId))
        {
            proxy.Credentials = new NetworkCredential(settings.UserId, settings.Password);
        }

        return proxy;
    }

    /// <summary>
    /// The same proxy for the service connection, handshaking as its ProxyType names; a blank or
    /// bad port is 1080.
    /// </summary>
    private MochaProxySettings? CreateServiceProxy() =>
        _options.UseProxyServer && !string.IsNullOrWhiteSpace(_options.ProxyServer)
            ? new MochaProxySettings(_options.ProxyType, _options.ProxyServer, int.TryParse(_options.ProxyPort, out var port) && port is > 0 and < 65536 ? port : 1080, _options.ProxyUserId, _options.ProxyPassword)
            : null;

    /// <summary>
    /// The privacy-viewer loader is passed only while signed in, because it needs the Passport
    /// client.
    /// </summary>
    private async void OptionsMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var window = new OptionsWindow(_options, _contacts, 0, IsSignedIn ? LoadPrivacyViewersAsync : null, IsSignedIn) { Owner = this };
        if (window.ShowDialog() != true)
        {
            return;
        }

        ApplySavedOptions(window.OriginalOptions, window.SavedOptions);
        // Blocked flags are recomputed from the saved list, matching user ids without regard to
        // case.
        foreach (var contact in _contacts)
        {
            contact.IsBlocked = _options.BlockedContactIds.Contains(contact.UserId, StringComparer.OrdinalIgnoreCase);
        }

        ApplyRunWhenWindowsStarts();
        RefreshTrayIcon();
        // Changed connection settings need a fresh connection, so the session signs out and signs
        // in again with the stored credentials.
        if (window.ConnectionSettingsChanged && IsSignedIn && _credentials is { } credentials)
        {
            SignOut("Reconnecting with the new connection settings...");
            await SignInAsync(false, credentials);
        }
        else
        {
            // Otherwise the possibly changed name and message are published; network and TLS
            // failures are ignored.
            try
            {
                await PublishProfileAsync();
            }
            catch (Exception ex) when (ex is HttpRequestException or System.Security.Authentication.AuthenticationException)
            {
                // The profile is published again at the next sign-in.
            }
        }
    }

    private void AudioVideoSetupMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // The sanitized copy is the baseline the wizard starts from, so MergeChanges can tell what
        // the wizard changed.
        var opened = MochaClientOptions.Sanitize(_options);
        var wizard = new AudioVideoTuningWizardWindow(opened) { Owner = this };
        if (wizard.ShowDialog() == true)
        {
            ApplySavedOptions(opened, wizard.SavedOptions);
        }
    }

    /// <summary>
    /// Only what the dialog changed is taken, so alerts and sign-in values recorded while it was
    /// open are kept.
    /// </summary>
    private void ApplySavedOptions(MochaClientOptions opened, MochaClientOptions saved)
    {
        // Merged, saved, then pushed to every open conversation window so they pick up the new
        // settings.
        _options.MergeChanges(opened, saved);
        SaveOptions();
        foreach (var conversation in _conversations)
        {
            ApplyOptionsToConversation(conversation.Window);
        }
    }

    /// <summary>
    /// A non-200 reply throws with its status code, for example "answered HTTP 503."; a 200 reply
    /// without Success throws with the server's error text.
    /// </summary>
    private async Task<IReadOnlyList<PrivacyViewerEntry>> LoadPrivacyViewersAsync()
    {
        var response = await _passportClient!.GetAsync(PassportUri("api/messenger/privacy/viewers"), CancellationToken.None);
        var viewers = response.StatusCode == 200 ? JsonSerializer.Deserialize<PrivacyViewersResponse>(response.Body, WebJsonOptions) : null;
        return viewers is { Success: true }
            ? viewers.Viewers
            : throw new InvalidOperationException(viewers?.Error ?? $"Mocha Passport answered HTTP {response.StatusCode}.");
    }

    /// <summary>
    /// The emoticon window saves through the catalog's options, which are this window's.
    /// </summary>
    private void EmoticonsMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Not modal, so the main window stays usable while packs are browsed.
        var window = new EmoticonPacksWindow(_startup.PassportBaseUrl, _passportClient) { Owner = this };
        window.Show();
    }

    /// <summary>
    /// A .mep pack opened through its file association is installed and shown in the Emoticons window.
    /// </summary>
    private void InstallOpenedEmoticonPack(string packagePath)
    {
        try
        {
            // Any failure, whatever its type, is shown to the user as a warning instead of being
            // thrown.
            MochaEmoticonCatalog.InstallPackFromSource(packagePath);
            EmoticonsMenuItem_Click(this, new RoutedEventArgs());
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"The emoticon pack could not be installed.\r\n\r\n{ex.Message}", "Mocha Messenger", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void AddInsMenuItem_Click(object sender, RoutedEventArgs e) => new AddInsWindow { Owner = this }.Show();

    private void AboutMenuItem_Click(object sender, RoutedEventArgs e) => new AboutWindow { Owner = this }.ShowDialog();

    private void AlertHistoryMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Declared before assignment so the clear callback can refer to the window it belongs to.
        AlertHistoryWindow? window = null;
        window = new AlertHistoryWindow(_options.AlertHistory, () =>
        {
            // Clearing empties the stored history, saves it and then refreshes the open window
            // from the now empty list.
            _options.AlertHistory.Clear();
            SaveOptions();
            window?.ReplaceEntries(_options.AlertHistory);
        }) { Owner = this };
        window.Show();
    }

    private async void CheckForUpdatesMenuItem_Click(object sender, RoutedEventArgs e) => await CheckForUpdatesAsync(atStart: false);

    /// <summary>
    /// At the start: the last update's failure, then a deferred update (installed without asking
    /// again), then the feed. Returns false when the program is shutting down for an update.
    /// </summary>
    private async Task<bool> CheckForUpdatesAsync(bool atStart)
    {
        // A new updater per check, built with the current proxy, so changed proxy options apply.
        var updater = new MochaAutoUpdater(new MochaHttpsJsonClient(_mochaRootCa, null, CreateProxy()));
        var applicationDirectory = AppContext.BaseDirectory;
        UpdateManifestResponse? manifest = null;
        var deferred = false;
        try
        {
            if (atStart)
            {
                // The failure message is consumed, so it is shown only once.
                if (updater.ConsumePendingUpdateFailureMessage(applicationDirectory) is { } failure)
                {
                    MessageBox.Show(this, failure, "Mocha Messenger Update", MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                // A deferred manifest, when present, skips the feed and is installed without a new
                // prompt.
                manifest = await updater.ConsumeDeferredUpdateAsync(applicationDirectory);
                deferred = manifest is not null;
            }

            manifest ??= await updater.CheckForUpdateAsync(_startup.PassportBaseUrl);
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or System.Security.Authentication.AuthenticationException or IOException or TaskCanceledException)
        {
            // Errors stay silent at start and are shown only when the user asked for the check.
            if (!atStart)
            {
                MessageBox.Show(this, $"Mocha Messenger could not check for updates.\r\n\r\n{ex.Message}", "Mocha Messenger Update", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            return true;
        }

        if (manifest is null)
        {
            if (!atStart)
            {
                MessageBox.Show(this, "You have the latest version of Mocha Messenger.", "Mocha Messenger Update", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            return true;
        }

        var category = MochaUpdateRules.GetCategory(manifest);
        var prompt = new UpdatePromptWindow(MochaBuildInfo.VersionDisplay, manifest.Version!, category, manifest.Notes ?? string.Empty, manifest.Mandatory, manifest.LegalNotice ?? string.Empty, manifest.EulaText ?? string.Empty, manifest.PrivacyPolicyText ?? string.Empty) { Owner = this };
        IsEnabled = false;
        prompt.Show();
        // Mandatory is passed to Decide together with the user's choice, so the rules can override
        // a decline of a mandatory update.
        var action = deferred ? MochaUpdateAction.Install : MochaUpdateRules.Decide(await prompt.WaitForDecisionAsync(), manifest.Mandatory);
        if (action == MochaUpdateAction.Defer)
        {
            // Deferring stores the manifest, so the next start installs it.
            await updater.SaveDeferredUpdateAsync(manifest, applicationDirectory);
        }

        if (action != MochaUpdateAction.Install)
        {
            if (action == MochaUpdateAction.Exit)
            {
                ExitProgram();
            }

            // Exit ends the program and returns false; any other non-install choice returns true
            // so startup continues.
            return action != MochaUpdateAction.Exit;
        }

        // The same prompt window switches to a progress view and receives progress reports while
        // files are prepared.
        prompt.EnterInstallProgressMode("Preparing update...");
        try
        {
            await updater.PrepareUpdateAndLaunchInstallerAsync(
                manifest,
                applicationDirectory,
                Environment.ProcessPath ?? string.Empty,
                Environment.ProcessId,
                MochaBuildInfo.VersionDisplay,
                manifest.Version!,
                category,
                new Progress<UpdatePreparationProgress>(progress => prompt.SetInstallProgress(progress.Message, progress.IsIndeterminate, progress.ProgressPercent)));
        }
        catch (Exception ex)
        {
            prompt.AllowCloseForShutdown();
            prompt.Close();
            MessageBox.Show(this, $"The update could not be installed.\r\n\r\n{ex.Message}", "Mocha Messenger Update", MessageBoxButton.OK, MessageBoxImage.Error);
            // After a failed install, an optional update lets the program go on; a mandatory one
            // falls through and the program exits.
            if (!manifest.Mandatory)
            {
                return true;
            }
        }

        // The prompt must be allowed to close, or it would hold up shutdown.
        prompt.AllowCloseForShutdown();
        ExitProgram();
        return false;
    }

    /// <summary>
    /// A changed EULA or privacy policy must be acknowledged; an upcoming revision may wait.
    /// </summary>
    private async Task ShowLegalNoticesAsync()
    {
        // A non-200 or unsuccessful reply ends the check with nothing shown or recorded.
        var response = await _passportClient!.GetAsync(PassportUri("api/messenger/legal"), CancellationToken.None);
        var status = response.StatusCode == 200 ? JsonSerializer.Deserialize<MessengerLegalStatusResponse>(response.Body, WebJsonOptions) : null;
        if (status is not { Success: true, Documents: { } documents })
        {
            return;
        }

        var action = MochaLegalNotices.Decide(documents, _options);
        // Both show actions use the same prompt; an upcoming revision also offers deferral.
        if (action is MochaLegalNoticeAction.ShowCurrent or MochaLegalNoticeAction.ShowUpcoming)
        {
            var upcoming = action == MochaLegalNoticeAction.ShowUpcoming;
            var prompt = upcoming
                ? new UpdatePromptWindow(string.Empty, documents.ScheduledNotice ?? string.Empty, documents.ScheduledEulaText ?? string.Empty, documents.ScheduledPrivacyPolicyText ?? string.Empty, isUpcomingRelease: true, allowDefer: true)
                : new UpdatePromptWindow(string.Empty, documents.Notice ?? string.Empty, documents.EulaText ?? string.Empty, documents.PrivacyPolicyText ?? string.Empty);
            prompt.Owner = this;
            IsEnabled = false;
            prompt.Show();
            // The acknowledgement is posted only when accepted, sending the upcoming or current
            // revision numbers to match what was shown.
            var accepted = await prompt.WaitForDecisionAsync() == UpdatePromptDecision.Acknowledge;
            if (accepted)
            {
                await _passportClient.PostJsonAsync(PassportUri("api/messenger/legal/acknowledge"), new
                {
                    eulaRevision = upcoming ? documents.ScheduledEulaRevision : documents.EulaRevision,
                    privacyPolicyRevision = upcoming ? documents.ScheduledPrivacyPolicyRevision : documents.PrivacyPolicyRevision
                });
            }

            if (upcoming)
            {
                // An upcoming notice records whether it was accepted and returns, so the current
                // documents are not recorded as seen.
                MochaLegalNotices.RecordUpcoming(_options, documents, accepted);
                SaveOptions();
                return;
            }
        }

        // Any action other than None records the current documents, including a current prompt
        // that was not acknowledged.
        if (action != MochaLegalNoticeAction.None)
        {
            MochaLegalNotices.RecordCurrent(_options, documents);
            SaveOptions();
        }
    }

    private async void ServiceStatusMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Needs the Passport client, which exists only while signed in.
        if (!IsSignedIn)
        {
            return;
        }

        try
        {
            await ShowServiceStatusAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or System.Security.Authentication.AuthenticationException)
        {
            MessageBox.Show(this, $"Mocha Passport could not show the service status right now.\r\n\r\n{ex.Message}", "Mocha Messenger", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async Task ShowServiceStatusAsync()
    {
        var response = await _passportClient!.GetAsync(PassportUri("api/service-status"), CancellationToken.None);
        var status = response.StatusCode == 200 ? JsonSerializer.Deserialize<ServiceStatusBoardResponse>(response.Body, WebJsonOptions) : null;
        // A failed or unsuccessful reply hides the status panel instead of showing stale values.
        if (status is not { Success: true, Board: { } board })
        {
            ServiceStatusPanel.Visibility = Visibility.Collapsed;
            return;
        }

        var iconPath = MochaServiceStatusPresentation.GetIconPath(board.OverallStatus);
        // The icon is shown only if its file exists; the label and tooltip are set either way.
        ServiceStatusImage.Source = File.Exists(iconPath) ? new BitmapImage(new Uri(iconPath)) : null;
        ServiceStatusText.Text = MochaServiceStatusPresentation.GetLabel(board.OverallStatus);
        ServiceStatusText.ToolTip = board.Summary;
        ServiceStatusPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Display name, personal message and social handles go to Passport with the profile.
    /// </summary>
    private async Task PublishProfileAsync()
    {
        // Returns quietly when there is no Passport client.
        if (_passportClient is null)
        {
            return;
        }

        await _passportClient.PostJsonAsync(PassportUri("api/messenger/profile"), new
        {
            displayName = _options.DisplayName,
            personalMessage = _options.PersonalMessage,
            socialHandles = MochaSocialHandleCatalog.BuildPublishedHandles(_options)
        });
        // The header text is updated only after the post succeeds, since a throwing post skips it.
        SignedInNameText.Text = $"{_options.DisplayName} ({_me?.Username})";
    }

    /// <summary>
    /// The contact's menu: a conversation, blocking, and a link for each social handle.
    /// </summary>
    private void ContactsList_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Rebuilt on every opening so the items match the contact that is selected now.
        ContactContextMenu.Items.Clear();
        if (ContactsList.SelectedItem is not RosterEntry contact)
        {
            // Handled cancels the menu when no contact is selected, so an empty menu never
            // appears.
            e.Handled = true;
            return;
        }

        var message = new MenuItem { Header = "Send an Instant Message" };
        message.Click += async (_, _) => await StartConversationAsync(contact.UserId);
        ContactContextMenu.Items.Add(message);
        var sendFile = new MenuItem { Header = "Send a File..." };
        sendFile.Click += async (_, _) =>
        {
            var dialog = new OpenFileDialog();
            if (dialog.ShowDialog(this) == true)
            {
                (await StartConversationAsync(contact.UserId))?.QueueFileSend(dialog.FileName);
            }
        };
        ContactContextMenu.Items.Add(sendFile);
        var voiceCall = new MenuItem { Header = "Start a Voice Conversation" };
        voiceCall.Click += async (_, _) => (await StartConversationAsync(contact.UserId))?.QueueMediaConversation(MediaInviteMode.Voice);
        ContactContextMenu.Items.Add(voiceCall);
        var videoCall = new MenuItem { Header = "Start a Video Conversation" };
        videoCall.Click += async (_, _) => (await StartConversationAsync(contact.UserId))?.QueueMediaConversation(MediaInviteMode.VideoAndVoice);
        ContactContextMenu.Items.Add(videoCall);
        // Disabled for a contact already blocked.
        var block = new MenuItem { Header = "Block", IsEnabled = !contact.IsBlocked };
        block.Click += (_, _) => BlockContact(contact.UserId);
        ContactContextMenu.Items.Add(block);
        // The separator is added only when there are social links after it.
        if (contact.SocialHandles.Count > 0)
        {
            ContactContextMenu.Items.Add(new Separator());
        }

        foreach (var handle in contact.SocialHandles)
        {
            var link = new MenuItem { Header = $"{handle.ProviderDisplayName}: {handle.Handle}", ToolTip = handle.ProfileUrl };
            // Each link captures its own handle and opens the profile through the shell's default
            // handler.
            link.Click += (_, _) => Process.Start(new ProcessStartInfo(handle.ProfileUrl) { UseShellExecute = true });
            ContactContextMenu.Items.Add(link);
        }
    }

    private void SaveContactListMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // The default name is the own username plus the list extension; without a signed-in user
        // it is only the extension.
        var dialog = new SaveFileDialog
        {
            Filter = $"{MochaContactListAssociation.FileTypeDescription} (*{MochaContactListAssociation.Extension})|*{MochaContactListAssociation.Extension}",
            DefaultExt = MochaContactListAssociation.Extension,
            FileName = $"{_me?.Username}{MochaContactListAssociation.Extension}"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // Only username, display name and alias of each contact are written, together with the
            // options.
            File.WriteAllText(dialog.FileName, MochaContactListFile.Write(_contacts.Select(contact => (contact.Username, contact.DisplayName, contact.Alias)), _options));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, $"The contact list could not be saved.\r\n\r\n{ex.Message}", "Mocha Messenger", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void ImportContactListMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = $"{MochaContactListAssociation.FileTypeDescription} (*{MochaContactListAssociation.Extension})|*{MochaContactListAssociation.Extension}"
        };
        // Importing needs the notification connection; without it the chosen file is ignored.
        if (dialog.ShowDialog(this) != true || _notification is null)
        {
            return;
        }

        IReadOnlyList<string> usernames;
        try
        {
            // Read receives the options, and they are saved right after a successful read.
            usernames = MochaContactListFile.Read(File.ReadAllText(dialog.FileName), _options);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            MessageBox.Show(this, $"The contact list could not be read.\r\n\r\n{ex.Message}", "Mocha Messenger", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        SaveOptions();
        var failed = new List<string>();
        // Names already in the list and the own username are skipped, compared without regard to
        // case.
        foreach (var username in usernames.Where(name => !_contacts.Any(contact => string.Equals(contact.Username, name, StringComparison.OrdinalIgnoreCase))
                                                        && !string.Equals(name, _me?.Username, StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                // Adds run one at a time; any failure is collected so the rest of the list is
                // still tried.
                AddOrUpdateContact(await _notification.AddContactAsync(username));
            }
            catch (Exception)
            {
                failed.Add(username);
            }
        }

        // One message at the end lists every name that could not be added.
        if (failed.Count > 0)
        {
            MessageBox.Show(this, $"These contacts could not be added:\r\n{string.Join("\r\n", failed)}", "Mocha Messenger", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
