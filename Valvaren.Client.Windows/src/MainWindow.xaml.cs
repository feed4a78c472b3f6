/*
 * Runs the contact-list window, from sign-in to exit. Sign-in first posts credentials to Passport
 * over HTTPS. On success it opens a notification connection, signs in there with the returned
 * session token, builds the roster and sets presence to NLN. Notification events (presence,
 * invitations, being added, disconnect) are queued onto the window's dispatcher. Each conversation
 * gets its own switchboard connection and chat window, kept in _conversations until that window
 * closes. _notification and _me together mean signed in, _isSigningIn blocks overlapping attempts,
 * and SignOut tears all of it down.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Valvaren.Protocol;

namespace Valvaren.Client.Windows;

internal sealed record MochaHttpResponse(int StatusCode, string Body);

internal sealed record MochaBinaryHttpResponse(int StatusCode, byte[] BodyBytes);

internal sealed record LegacyVideoDevice(int Id, string Name)
{
    /// <summary>
    /// Pick lists display ToString, so this shows just the name.
    /// </summary>
    public override string ToString() => Name;
}

internal sealed record LegacyAudioInputDevice(int Id, string Name)
{
    /// <summary>
    /// As with the video device, a pick list shows only the name; Id stays in the record for
    /// equality and lookup.
    /// </summary>
    public override string ToString() => Name;
}

internal sealed record LegacyAudioOutputDevice(int Id, string Name)
{
    public override string ToString() => Name;
}

/// <summary>
/// BGRA32 pixels, top row first, Stride bytes per row.
/// </summary>
internal sealed record MochaRawVideoFrame(int Width, int Height, int Stride, byte[] Pixels);

/// <summary>
/// The contact list: sign-in through Passport and the notification connection, presence,
/// conversations and alerts.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Web defaults bind camelCase JSON names such as "success" to the Passport payload properties,
    /// and one shared instance serves every parse.
    /// </summary>
    private static readonly JsonSerializerOptions WebJsonOptions = new(JsonSerializerDefaults.Web);
    private readonly MochaStartupArguments _startup;
    /// <summary>
    /// Loaded once, then handed to both the unauthenticated login client and the session client.
    /// </summary>
    private readonly X509Certificate2 _mochaRootCa = MochaClientCertificates.LoadEmbeddedRootCertificate();
    private readonly ObservableCollection<RosterEntry> _contacts = [];
    private readonly List<OpenConversation> _conversations = [];
    private readonly MochaClientOptions _options;
    private MochaHttpsJsonClient? _passportClient;
    private MochaServiceConnection? _notification;
    private PassportSessionClaims? _me;
    /// <summary>
    /// Holds the last status the server accepted; PresenceBox_SelectionChanged compares against it
    /// so the same status is not sent twice.
    /// </summary>
    private string _myStatus = "FLN";
    /// <summary>
    /// Set only after Passport accepts the pair; SignOut does not reset it.
    /// </summary>
    private (string Username, string Password)? _credentials;
    /// <summary>
    /// True from just before the Passport call until the finally block of SignInAsync; it also
    /// keeps the sign-in button and menu item disabled meanwhile.
    /// </summary>
    private bool _isSigningIn;

    /// <summary>
    /// TargetUserId is matched case-insensitively to reuse an open window and to close windows when
    /// a contact is blocked.
    /// </summary>
    private sealed record OpenConversation(ChatWindow Window, MochaServiceConnection Connection, string TargetUserId);

    internal MainWindow(MochaStartupArguments startup, MochaClientOptions options)
    {
        InitializeComponent();
        _startup = startup;
        _options = options;
        // These static hooks read this window's options object and startup arguments, so later
        // changes to that options object are seen by the emoticon code.
        MochaEmoticonCatalog.LoadOptions = () => _options;
        MochaEmoticonPackAssociation.ServiceArguments = startup.ServiceArguments;
        // The roster is an ObservableCollection, so adding, clearing or changing entries updates
        // the list without rebinding.
        ContactsList.ItemsSource = _contacts;
        Icon = MochaClientAssetCatalog.TryGetApplicationIconImage();
        Loaded += async (_, _) => await StartAsync();
        InitializeBackgroundMode();
    }

    /// <summary>
    /// _me is set one step before _notification during sign-in, so this stays false until the
    /// server sign-in has fully succeeded.
    /// </summary>
    private bool IsSignedIn => _notification is not null && _me is not null;

    /// <summary>
    /// Joins with a single slash, so the base URL must not end in a slash or the path gets two.
    /// </summary>
    private Uri PassportUri(string path) => new($"{_startup.PassportBaseUrl}/{path}");

    /// <summary>
    /// The service's refusals of an unknown address or an offline contact are told as such.
    /// </summary>
    private string DescribeFailure(Exception ex) => ex.Message switch
    {
        var message when message.EndsWith(": UNKNOWN_USER.", StringComparison.Ordinal) => "That address is not a Mocha Messenger user.",
        var message when message.EndsWith(": OFFLINE.", StringComparison.Ordinal) => "That contact is not online.",
        _ => MochaNetworkExceptionFormatter.DescribeConnectionFailure(ex, "Mocha Messenger Service", _startup.ServerHost, _startup.ServerPort)
    };

    /// <summary>
    /// Order matters: a failed update check stops startup, an opened file is installed next, and
    /// only then is automatic sign-in tried.
    /// </summary>
    private async Task StartAsync()
    {
        if (!await CheckForUpdatesAsync(atStart: true))
        {
            return;
        }

        if (_startup.OpenedFilePath is { } openedFilePath)
        {
            InstallOpenedEmoticonPack(openedFilePath);
        }

        await SignInAsync(allowAutomatic: true);
    }

    /// <summary>
    /// The menu never uses the stored password directly, so the dialog always appears here.
    /// </summary>
    private async void SignInMenuItem_Click(object sender, RoutedEventArgs e) => await SignInAsync(allowAutomatic: false);

    private void SignOutMenuItem_Click(object sender, RoutedEventArgs e) => SignOut("You are signed out.");

    /// <summary>
    /// Credentials come from the argument, then stored automatic sign-in, then the dialog. Passport
    /// login and the notification connection follow. Any failure after the dialog closes the
    /// partial connection and ends in SignOut with a described reason.
    /// </summary>
    private async Task SignInAsync(bool allowAutomatic, (string Username, string Password)? credentials = null)
    {
        // A second call during an attempt, or after sign-in, returns silently without a dialog.
        if (_isSigningIn || IsSignedIn)
        {
            return;
        }

        var storedPassword = MochaCredentialProtector.Unprotect(_options.ProtectedAutoSignInPassword);
        // Automatic use needs all of: no explicit credentials, allowAutomatic, remember, a stored
        // password that unprotects, and a non-blank address; a blank address alone sends the user
        // to the dialog.
        var remember = _options.AutoSignInEnabled && !_options.AlwaysAskForPassword;
        if (credentials is null && allowAutomatic && remember && storedPassword is not null && !string.IsNullOrWhiteSpace(_options.AutoSignInAddress))
        {
            credentials = (_options.AutoSignInAddress, storedPassword);
        }
        else if (credentials is null)
        {
            // The dialog opens on the most recent address, or empty when the list is empty; its
            // automatic choice replaces remember for this sign-in.
            var dialog = new SignInWindow(_options.RecentSignInAddresses, remember, _options.RecentSignInAddresses.FirstOrDefault() ?? string.Empty, _startup.PassportBaseUrl) { Owner = this };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            credentials = (dialog.Username, dialog.Password);
            remember = dialog.SignInAutomatically;
        }

        // Returns before this point leave the flag and view untouched; from here the finally block
        // always clears the flag.
        _isSigningIn = true;
        SetSignedOutView("Signing in...");
        MochaServiceConnection? notification = null;
        try
        {
            var login = await LoginToPassportAsync(credentials.Value.Username, credentials.Value.Password);
            // LoginToPassportAsync has already shown the refusal text, so this return only passes
            // through the finally block.
            if (login is null)
            {
                return;
            }

            // The address and any password are saved only once Passport has accepted them.
            RememberSignIn(credentials.Value.Username, credentials.Value.Password, remember);
            _credentials = credentials;
            _passportClient = new MochaHttpsJsonClient(_mochaRootCa, login.SessionToken, CreateProxy());
            notification = new MochaServiceConnection { Proxy = CreateServiceProxy() };
            // Every event handler is queued onto the dispatcher, so roster and windows are changed
            // on the UI thread whichever thread raises the event.
            notification.PresenceChanged += (userId, status) => Dispatcher.BeginInvoke(() => OnPresenceChanged(userId, status));
            notification.ConversationInvited += invitation => Dispatcher.BeginInvoke(() => _ = JoinConversationAsync(invitation));
            notification.ContactAddedMe += contact => Dispatcher.BeginInvoke(() => OnContactAddedMe(contact));
            notification.Disconnected += (sender, _) => Dispatcher.BeginInvoke(() =>
            {
                // A connection that is no longer current, such as one closed by SignOut or one
                // failing before it is assigned, cannot sign out the live session.
                if (ReferenceEquals(sender, _notification))
                {
                    SignOut("You were signed out of Mocha Messenger Service.");
                }
            });
            // The same session token from Passport signs in to the notification service after the
            // TCP connect.
            await notification.ConnectAsync(_startup.ServerHost, _startup.ServerPort);
            _me = await notification.SignInAsync(login.SessionToken);
            // Its result decides below whether the local profile is published.
            var ownProfile = _options.TakeProfileFor(_me.Username, _me.DisplayName);
            // A display name already set locally is kept; the server's name fills it only when
            // blank.
            if (string.IsNullOrWhiteSpace(_options.DisplayName))
            {
                _options.DisplayName = _me.DisplayName;
            }

            // From this assignment IsSignedIn is true and Disconnected events from this connection
            // take effect.
            _notification = notification;
            _contacts.Clear();
            // The roster is rebuilt from the login response, with locally blocked ids passed in.
            foreach (var contact in MochaRoster.FromLogin(login, _options.BlockedContactIds))
            {
                _contacts.Add(CreateRosterEntry(contact));
            }

            SetSignedInView();
            // A failure here still reaches the outer catch and signs out.
            await SetPresenceAsync("NLN");
            // Only HTTP, JSON and TLS authentication errors from these extras are swallowed; any
            // other exception signs out.
            try
            {
                if (ownProfile)
                {
                    await PublishProfileAsync();
                }

                await ShowServiceStatusAsync();
                await ShowLegalNoticesAsync();
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException or System.Security.Authentication.AuthenticationException)
            {
                // Profile, status board and legal notices are retried at the next sign-in; the
                // conversation service is already usable.
            }
        }
        catch (Exception ex)
        {
            // _notification may not point at this connection yet, so SignOut alone would not close
            // it.
            notification?.Close();
            // Before the notification connection exists, only Passport was asked.
            SignOut(notification is null
                ? MochaNetworkExceptionFormatter.DescribeConnectionFailure(ex, "Mocha Passport", new Uri(_startup.PassportBaseUrl))
                : DescribeFailure(ex));
        }
        finally
        {
            _isSigningIn = false;
            // Runs on every path, including the early return, so the controls match the outcome.
            SignInButton.IsEnabled = SignInMenuItem.IsEnabled = !IsSignedIn;
        }
    }

    /// <summary>
    /// Uses a client with no session token. Success needs both a 2xx status and Success true; a 2xx
    /// body that is not valid JSON throws out to SignInAsync. A 2xx with Success false falls to the
    /// failure path like any other status.
    /// </summary>
    private async Task<PassportMessengerLoginResponse?> LoginToPassportAsync(string username, string password)
    {
        var client = new MochaHttpsJsonClient(_mochaRootCa, null, CreateProxy());
        var response = await client.PostJsonAsync(PassportUri("api/messenger/login"), new { username, password });
        if (response.StatusCode is >= 200 and < 300
            && JsonSerializer.Deserialize<PassportMessengerLoginResponse>(response.Body, WebJsonOptions) is { Success: true } login)
        {
            return login;
        }

        PassportLoginFailurePayload? failure = null;
        try
        {
            // An unreadable failure body is ignored and the status-code text is shown, for example
            // "(HTTP 401)".
            failure = JsonSerializer.Deserialize<PassportLoginFailurePayload>(response.Body, WebJsonOptions);
        }
        catch (JsonException)
        {
        }

        SetSignedOutView(failure?.Message is { Length: > 0 } message
            ? message
            : $"Mocha Passport could not sign you in (HTTP {response.StatusCode}).");
        return null;
    }

    /// <summary>
    /// The address moves to the top of the recent list; a remembered password is kept only while
    /// automatic sign-in is chosen.
    /// </summary>
    private void RememberSignIn(string username, string password, bool signInAutomatically)
    {
        // The address goes first and any same address in another case is removed, so ["b", "A"]
        // after signing in as "a" becomes ["a", "b"].
        _options.RecentSignInAddresses = [username, .. _options.RecentSignInAddresses.Where(address => !string.Equals(address, username, StringComparison.OrdinalIgnoreCase))];
        _options.AutoSignInEnabled = signInAutomatically;
        _options.AutoSignInAddress = signInAutomatically ? username : string.Empty;
        // The password is stored only in protected form and is cleared to empty when automatic
        // sign-in is off.
        _options.ProtectedAutoSignInPassword = signInAutomatically ? MochaCredentialProtector.Protect(password) : string.Empty;
        SaveOptions();
    }

    private void SignOut(string reason)
    {
        // ToList takes a snapshot because each window's Closed handler removes its entry from
        // _conversations during the loop.
        foreach (var conversation in _conversations.ToList())
        {
            conversation.Window.Close();
        }

        // Fields are cleared before Close, so the Disconnected handler sees a different connection
        // and does not call SignOut again.
        var notification = _notification;
        _notification = null;
        _me = null;
        _passportClient = null;
        _myStatus = "FLN";
        notification?.Close();
        _contacts.Clear();
        SetSignedOutView(reason);
    }

    private void SetSignedInView()
    {
        // Requires _me, which SignInAsync sets before calling this.
        SignedInNameText.Text = $"{_options.DisplayName} ({_me!.Username})";
        SignedOutPanel.Visibility = Visibility.Collapsed;
        ContactsList.Visibility = Visibility.Visible;
        // This list must match the one in SetSignedOutView so each item is re-enabled after being
        // disabled.
        foreach (var item in new MenuItem[] { SignOutMenuItem, SaveContactListMenuItem, ImportContactListMenuItem, AddContactMenuItem, SendMessageMenuItem, ServiceStatusMenuItem })
        {
            item.IsEnabled = true;
        }

        SignInMenuItem.IsEnabled = false;
        PresenceBox.IsEnabled = true;
    }

    private void SetSignedOutView(string text)
    {
        SignedInNameText.Text = "Not signed in";
        SignInStatusText.Text = text;
        SignedOutPanel.Visibility = Visibility.Visible;
        // During an attempt SignInAsync calls this with _isSigningIn true, so sign-in stays
        // disabled until the finally block.
        SignInButton.IsEnabled = !_isSigningIn;
        ContactsList.Visibility = Visibility.Collapsed;
        foreach (var item in new MenuItem[] { SignOutMenuItem, SaveContactListMenuItem, ImportContactListMenuItem, AddContactMenuItem, SendMessageMenuItem, ServiceStatusMenuItem })
        {
            item.IsEnabled = false;
        }

        SignInMenuItem.IsEnabled = !_isSigningIn;
        PresenceBox.IsEnabled = false;
        RefreshTrayIcon();
    }

    /// <summary>
    /// Copies every field of the contact into a new bindable entry; SocialHandles is passed with
    /// the null-forgiving operator.
    /// </summary>
    private RosterEntry CreateRosterEntry(ContactListEntry contact) => new()
    {
        UserId = contact.UserId,
        Username = contact.Username,
        DisplayName = contact.DisplayName,
        Alias = contact.Alias,
        PersonalMessage = contact.PersonalMessage,
        Status = contact.Status,
        IsBlocked = contact.IsBlocked,
        SocialHandles = contact.SocialHandles!
    };

    /// <summary>
    /// The first entry whose id matches, ignoring case, or null.
    /// </summary>
    private RosterEntry? FindContact(string userId) =>
        _contacts.FirstOrDefault(contact => string.Equals(contact.UserId, userId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Either the saved block list or the roster flag counts.
    /// </summary>
    private bool IsBlocked(string userId) =>
        _options.BlockedContactIds.Contains(userId, StringComparer.OrdinalIgnoreCase) || FindContact(userId)?.IsBlocked == true;

    private async Task SetPresenceAsync(string statusCode)
    {
        // Does nothing before sign-in completes or after sign-out.
        if (_notification is null)
        {
            return;
        }

        await _notification.SetPresenceAsync(statusCode);
        // _myStatus changes only after the server call returns; a throw leaves it and the box
        // selection as they were.
        _myStatus = statusCode;
        // Selecting the item raises SelectionChanged, but the status now equals _myStatus, so
        // nothing is sent again; no matching tag clears the selection.
        PresenceBox.SelectedItem = PresenceBox.Items.OfType<ComboBoxItem>().FirstOrDefault(item => (string)item.Tag == statusCode);
        RefreshTrayIcon();
    }

    private async void PresenceBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only a string-tagged item different from the current status is sent.
        if (PresenceBox.SelectedItem is ComboBoxItem { Tag: string statusCode } && statusCode != _myStatus)
        {
            _awayBecauseInactive = false;
            await SetPresenceAsync(statusCode);
        }
    }

    private void OnPresenceChanged(string userId, string statusCode)
    {
        var contact = FindContact(userId);
        if (contact is not null)
        {
            var wasOnline = contact.IsOnline;
            // Codes are stored trimmed and upper-cased, so " nln " becomes "NLN".
            contact.Status = statusCode.Trim().ToUpperInvariant();
            // The online alert fires only on a change from not online to online, and never for
            // blocked contacts.
            if (!wasOnline && contact.IsOnline && !contact.IsBlocked)
            {
                Alert(MochaToastKind.Online, "online", contact.PrimaryName, $"{contact.PrimaryName} has just signed in.", _options.DisplayContactAlerts);
            }
        }

        // Every open window gets the raw code, even for users who are not in the roster.
        foreach (var conversation in _conversations)
        {
            conversation.Window.UpdateParticipantStatus(userId, statusCode);
        }
    }

    private void OnContactAddedMe(ContactListEntry contact)
    {
        // Falls back to the username when the display name is blank.
        var name = string.IsNullOrWhiteSpace(contact.DisplayName) ? contact.Username : contact.DisplayName;
        Alert(MochaToastKind.Alert, "invite", name, $"{name} ({contact.Username}) has added you to their contact list.", _options.AlertWhenOthersAddMe, title: "Added to a contact list");
    }

    /// <summary>
    /// Every alert is kept in the history (titled with its text unless given a title); the option
    /// decides whether its toast shows.
    /// </summary>
    private void Alert(MochaToastKind kind, string historyKind, string senderLabel, string text, bool showToast, Action? openAction = null, IReadOnlyList<MochaToastAction>? actions = null, string? title = null, TimeSpan? autoCloseInterval = null)
    {
        // The newest entry goes first; the id is a 32-digit hex GUID and the time is Unix seconds
        // in UTC.
        _options.AlertHistory.Insert(0, new MochaAlertHistoryEntry(
            Guid.NewGuid().ToString("N"),
            historyKind,
            senderLabel,
            title ?? text,
            text,
            DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
        // Each alert writes the options to disk before the toast is shown.
        SaveOptions();
        MochaToastService.Show(kind, text, _options.PlaySoundOnActivity, showToast, openAction, actions, autoCloseInterval);
    }

    private void SaveOptions()
    {
        try
        {
            MochaClientOptionsStore.Save(_options);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, $"Your settings could not be saved.\r\n\r\n{ex.Message}", "Mocha Messenger", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void ContactsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ContactsList.SelectedItem is RosterEntry contact)
        {
            await StartConversationAsync(contact.UserId);
        }
    }

    private async void SendMessageMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // The list shows only online, unblocked contacts, though a typed name can be anyone.
        var dialog = new ActionTargetDialog(
            "Send an Instant Message",
            "Select the contact you want to send a message to:",
            "Or type the sign-in name of the person:",
            _contacts.Where(contact => contact.IsOnline && !contact.IsBlocked)) { Owner = this };
        if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.SelectedIdentifier))
        {
            await StartConversationAsync(ResolveUserId(dialog.SelectedIdentifier));
        }
    }

    /// <summary>
    /// The dialogs return a contact id or a typed sign-in name; a typed name of a contact maps to its id.
    /// </summary>
    private string ResolveUserId(string identifier) =>
        _contacts.FirstOrDefault(contact => string.Equals(contact.Username, identifier, StringComparison.OrdinalIgnoreCase))?.UserId ?? identifier;

    /// <summary>
    /// The conversation window with the contact, the open one if there is one; null when none
    /// could be opened.
    /// </summary>
    private async Task<ChatWindow?> StartConversationAsync(string userId)
    {
        if (_notification is null)
        {
            return null;
        }

        // At most one window per target: an open one is brought forward and no new switchboard is
        // opened.
        var open = _conversations.FirstOrDefault(conversation => string.Equals(conversation.TargetUserId, userId, StringComparison.OrdinalIgnoreCase));
        if (open is not null)
        {
            open.Window.Activate();
            return open.Window;
        }

        try
        {
            // Each conversation runs over its own switchboard connection, separate from the
            // notification connection.
            var switchboard = await _notification.OpenConversationAsync(userId);
            var contact = FindContact(userId);
            var window = OpenChatWindow(switchboard, userId, contact?.Username, contact?.DisplayName);
            window.Show();
            return window;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"The conversation could not be started.\r\n\r\n{DescribeFailure(ex)}", "Mocha Messenger", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
    }

    /// <summary>
    /// Invitations from blocked contacts are not joined.
    /// </summary>
    private async Task JoinConversationAsync(MochaConversationInvitation invitation)
    {
        // Invitations arriving after sign-out or from blocked users are dropped without an alert.
        if (_notification is null || IsBlocked(invitation.FromUserId))
        {
            return;
        }

        try
        {
            var switchboard = await _notification.JoinConversationAsync(invitation);
            var window = OpenChatWindow(switchboard, invitation.FromUserId, invitation.FromUsername, invitation.FromDisplayName);
            // The joined window appears without taking focus from what the user is doing.
            window.ShowActivated = false;
            window.Show();
        }
        catch (Exception ex)
        {
            // A failed join always raises a toast, whatever the alert options.
            Alert(MochaToastKind.Alert, "invite", invitation.FromDisplayName, $"A conversation with {invitation.FromDisplayName} could not be joined: {ex.Message}", true);
        }
    }

    private ChatWindow OpenChatWindow(MochaServiceConnection switchboard, string userId, string? username, string? displayName)
    {
        var contact = FindContact(userId);
        // Label order: roster name, else non-blank display name, else username, else the id.
        var label = contact?.PrimaryName ?? (string.IsNullOrWhiteSpace(displayName) ? username ?? userId : displayName);
        var window = new ChatWindow(
            switchboard,
            _me!.UserId,
            _options.DisplayName,
            userId,
            username,
            displayName,
            label,
            contact?.Status,
            ShowCallToast,
            InviteParticipant,
            BlockContact,
            null);
        var conversation = new OpenConversation(window, switchboard, userId);
        // Registered before any payload arrives, and removed again when the window closes.
        _conversations.Add(conversation);
        ApplyOptionsToConversation(window);
        // The handler captures this conversation record, so toasts activate the right window.
        switchboard.ConversationPayloadReceived += (fromUserId, json) => Dispatcher.BeginInvoke(() => OnConversationPayload(conversation, fromUserId, json));
        window.Closed += (_, _) => _conversations.Remove(conversation);
        return window;
    }

    private void ApplyOptionsToConversation(ChatWindow window)
    {
        window.UpdateMessageStyle(MochaMessageFormatting.FromOptions(_options));
        window.UpdateMessageGraphicsSetting(_options.ShowMessageGraphics);
        // The last argument is the negation of UseHeadphonesForTuning.
        window.UpdateMediaPreferences(
            _options.PreferredCameraName,
            _options.PreferredMicrophoneName,
            _options.PreferredSpeakerName,
            _options.SpeakerTestVolumePercent,
            _options.MicrophoneAdjustmentPercent,
            !_options.UseHeadphonesForTuning);
    }

    /// <summary>
    /// A message toast shows only while its conversation window is not the active one.
    /// </summary>
    private void OnConversationPayload(OpenConversation conversation, string fromUserId, string json)
    {
        // No toast while its window is active or when the sender is blocked.
        if (conversation.Window.IsActive || IsBlocked(fromUserId))
        {
            return;
        }

        string? text;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // Only a payload with "kind" "message" and a "text" yields text;
            // {"kind":"message","text":"hi"} from id u1 outside the roster toasts "u1 says:" and
            // "hi" on the next line.
            text = root.TryGetProperty("kind", out var kind) && kind.GetString() == "message" && root.TryGetProperty("text", out var value)
                ? value.GetString()
                : null;
        }
        catch (JsonException)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(text))
        {
            var sender = FindContact(fromUserId)?.PrimaryName ?? fromUserId;
            Alert(MochaToastKind.Message, "message", sender, $"{sender} says:\r\n{text}", _options.DisplayInstantMessageAlerts, () => conversation.Window.Activate());
        }
    }

    /// <summary>
    /// Returns false without raising anything when raiseToast is false; a raised toast carries
    /// Accept and Decline and closes after ChatWindow.IncomingMediaInviteToastTimeout.
    /// </summary>
    private bool ShowCallToast(string senderLabel, string promptText, Action accept, Action decline, bool raiseToast)
    {
        if (!raiseToast)
        {
            return false;
        }

        Alert(MochaToastKind.Alert, "invite", senderLabel, promptText, true, null, [new MochaToastAction("Accept", accept), new MochaToastAction("Decline", decline)], autoCloseInterval: ChatWindow.IncomingMediaInviteToastTimeout);
        return true;
    }

    private async void InviteParticipant(ChatWindow window)
    {
        var conversation = _conversations.FirstOrDefault(open => open.Window == window);
        var dialog = new ActionTargetDialog(
            "Invite Someone to This Conversation",
            "Select the contact you want to invite:",
            "Or type the sign-in name of the person:",
            _contacts.Where(contact => contact.IsOnline && !contact.IsBlocked)) { Owner = window };
        // With no matching conversation the dialog is never shown, because the check runs first.
        if (conversation is null || dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.SelectedIdentifier))
        {
            return;
        }

        try
        {
            // The invite goes over this conversation's switchboard, not the notification
            // connection.
            await conversation.Connection.InviteAsync(ResolveUserId(dialog.SelectedIdentifier));
        }
        catch (Exception ex)
        {
            MessageBox.Show(window, $"The invitation could not be sent.\r\n\r\n{DescribeFailure(ex)}", "Mocha Messenger", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Blocking is kept in the options; the conversation with the contact ends, so its messages stop.
    /// </summary>
    private void BlockContact(string userId)
    {
        // The id is added and saved only once, ignoring case; the roster flag is set either way.
        if (!_options.BlockedContactIds.Contains(userId, StringComparer.OrdinalIgnoreCase))
        {
            _options.BlockedContactIds.Add(userId);
            SaveOptions();
        }

        if (FindContact(userId) is { } contact)
        {
            contact.IsBlocked = true;
        }

        // ToList snapshots the matches because closing a window removes it from _conversations.
        foreach (var conversation in _conversations.Where(open => string.Equals(open.TargetUserId, userId, StringComparison.OrdinalIgnoreCase)).ToList())
        {
            conversation.Window.Close();
        }
    }

    private async void AddContactMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var wizard = new AddContactWizardWindow { Owner = this };
        // The session is checked after the wizard closes, since it may have ended while the dialog
        // was open.
        if (wizard.ShowDialog() != true || _notification is null)
        {
            return;
        }

        try
        {
            AddOrUpdateContact(await _notification.AddContactAsync(wizard.EnteredAddress!));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"{wizard.EnteredAddress} could not be added.\r\n\r\n{DescribeFailure(ex)}", "Mocha Messenger", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void AddOrUpdateContact(ContactListEntry added)
    {
        // A contact counts as blocked if the server says so or the local block list does.
        var contact = MochaRoster.Normalize(added) with { IsBlocked = added.IsBlocked || IsBlocked(added.UserId) };
        if (FindContact(contact.UserId) is { } existing)
        {
            // For a contact already in the roster only the status is refreshed; other fields stay
            // as they were.
            existing.Status = contact.Status;
            return;
        }

        _contacts.Add(CreateRosterEntry(contact));
    }

    private void ExitMenuItem_Click(object sender, RoutedEventArgs e) => ExitProgram();

    private void ExitProgram()
    {
        // Set before SignOut; then the tray icon is disposed and the application shuts down.
        _isExiting = true;
        SignOut(string.Empty);
        _trayIcon?.Dispose();
        Application.Current.Shutdown();
    }
}
