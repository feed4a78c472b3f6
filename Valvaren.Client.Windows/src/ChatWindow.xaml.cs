/*
 * Tracks who is in a chat conversation and keeps the window's header, availability banner,
 * participant list, action buttons, text size, toolbar and sidebar, and media controls in step
 * with that set. Presence lives in `_participantNames` and `_participantUsernames`, both keyed by
 * user id, while `_roster` holds the display entries with their status codes.
 * `RememberParticipant`, `ForgetParticipant` and `UpdateParticipantStatus` change that state and
 * then call the `Refresh` methods, which only read it. Most entry points first re-run themselves
 * on the UI thread through `Dispatcher.Invoke`. `RefreshParticipantListVisibility` sets
 * `_hasBeenGroupConversation` once more than one remote participant is present and never clears
 * it; that flag decides banners, join and leave lines, and whether a departing one-to-one contact
 * is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Interop;
using Valvaren.Protocol;
using MessageBox = System.Windows.MessageBox;
using WinForms = System.Windows.Forms;
namespace Valvaren.Client.Windows;

public partial class ChatWindow
{
    /// <summary>
    /// Adds or updates one participant in the name maps and the roster, then refreshes every
    /// dependent piece of UI. It optionally writes a join line, which appears only for a newcomer
    /// in a group conversation.
    /// </summary>
    private void RememberParticipant(string userId, string displayName, string? username = null, bool announceJoin = false)
    {
        // Off the UI thread the call is replayed synchronously on the dispatcher and this
        // invocation returns. Every later step touches collections and controls that belong to the
        // UI thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => RememberParticipant(userId, displayName, username, announceJoin));
            return;
        }

        if (string.IsNullOrWhiteSpace(userId))
        {
            return;
        }

        // Username fallback runs in this order: the given username trimmed, then a username
        // already known for this id, then the target's username, then the raw id. The display name
        // then falls back to that username. For example, a display name of " Bob " becomes "Bob",
        // and a blank display name with username "bob" becomes "bob".
        var normalizedUsername = string.IsNullOrWhiteSpace(username)
            ? ResolveParticipantUsername(userId) ?? _targetUsername ?? userId
            : username.Trim();
        var normalizedDisplayName = string.IsNullOrWhiteSpace(displayName)
            ? normalizedUsername
            : displayName.Trim();
        // Read before the map is written, so that only a first-time addition counts as a join for
        // the announcement below.
        var existed = _participantNames.ContainsKey(userId);
        _participantNames[userId] = normalizedDisplayName;
        _participantUsernames[userId] = normalizedUsername;
        UpsertParticipantRosterEntry(userId, normalizedDisplayName, normalizedUsername);
        // For the conversation's target, the status is taken from the roster entry matched by id
        // or by username. If there is no such entry, the previous target status is kept, and if
        // there was none, "NLN" is used.
        if (string.Equals(userId, _targetUserId, StringComparison.OrdinalIgnoreCase))
        {
            _targetStatusCode = _roster
                .FirstOrDefault(entry =>
                    string.Equals(entry.UserId, userId, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(entry.Username, normalizedUsername, StringComparison.OrdinalIgnoreCase))
                ?.Status ?? _targetStatusCode ?? "NLN";
        }
        // Any remote participant completes the readiness task. `TrySetResult` makes repeated calls
        // harmless once the task has already completed.
        if (!string.Equals(userId, _me, StringComparison.OrdinalIgnoreCase))
        {
            _remoteParticipantReady.TrySetResult(true);
        }
        RefreshConversationHeader();
        RefreshConversationAvailabilityBanner();
        RefreshParticipantListVisibility();
        RefreshActionAvailability();
        TryStartQueuedMediaConversationAsync();

        // Counted after the add, so the second remote participant joining turns the conversation
        // into a group and gets announced. The first remote joining a one-to-one chat gives a
        // count of 1, and no line is written.
        var hasBeenGroupConversation = GetRemoteParticipantCount() > 1 || _hasBeenGroupConversation;
        if (announceJoin &&
            !existed &&
            !string.Equals(userId, _me, StringComparison.OrdinalIgnoreCase) &&
            hasBeenGroupConversation)
        {
            AddInfoTranscriptLine($"{normalizedDisplayName} has joined the conversation.");
        }
    }

    /// <summary>
    /// Removes a participant who left and updates the UI. In a group it writes a "left" line; in a
    /// one-to-one chat it instead re-arms the contact invitation for the next send.
    /// </summary>
    private void ForgetParticipant(string userId)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => ForgetParticipant(userId));
            return;
        }

        // The local user is never removed from the conversation state.
        if (string.IsNullOrWhiteSpace(userId) || string.Equals(userId, _me, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Evaluated before removal so the leaving participant still counts. Two remotes with one
        // leaving gives 2, so the departure is announced rather than treated as one-to-one.
        var hasBeenGroupConversation = GetRemoteParticipantCount() > 1 || _hasBeenGroupConversation;
        // Resolved before the maps are cleared. Afterwards, the lookup would fall through to the
        // target or generic label.
        var displayName = ResolveParticipantLabel(userId);
        // In a plain one-to-one text chat, the target keeps its names and roster entry, so the
        // header and roster still show the contact after they leave.
        var preserveForDirectConversation = ShouldPreserveDirectConversationTarget(userId);
        if (!preserveForDirectConversation)
        {
            _participantNames.Remove(userId);
            _participantUsernames.Remove(userId);
        }

        // Roster entries are matched either by user id or by a username equal to the given id.
        var entry = _roster.FirstOrDefault(roster =>
            string.Equals(roster.UserId, userId, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(roster.Username, userId, StringComparison.OrdinalIgnoreCase));
        if (entry is not null && !preserveForDirectConversation)
        {
            _roster.Remove(entry);
        }
        // The typing indicator is compared by label, not id, so it is cleared when its label
        // matches the leaver's name.
        if (string.Equals(_typingParticipantLabel, displayName, StringComparison.OrdinalIgnoreCase))
        {
            _typingParticipantLabel = null;
            RefreshConversationFooter();
        }

        // Captured before `ResetMediaConversation` clears the flags; video takes precedence over
        // voice. The value is non-null whenever the branch below runs, because that branch tests
        // the same flags.
        var endedMediaMode = _isVoiceConversationActive || _isVideoConversationActive
            ? (_isVideoConversationActive ? MediaInviteMode.VideoAndVoice : MediaInviteMode.Voice)
            : (MediaInviteMode?)null;
        // Media disables preservation, so the leaver is already gone from `_participantNames`
        // here. The media session ends only when no remote participant remains.
        if ((_isVoiceConversationActive || _isVideoConversationActive) && GetRemoteParticipantCount() <= 0)
        {
            ResetMediaConversation();
            AddErrorTranscriptLine($"The {DescribeMediaConversation(endedMediaMode!.Value)} conversation with {displayName} has ended.");
        }
        RefreshConversationHeader();
        RefreshConversationAvailabilityBanner();
        RefreshParticipantListVisibility();
        RefreshActionAvailability();

        if (hasBeenGroupConversation)
        {
            AddInfoTranscriptLine($"{displayName} has left the conversation.");
        }
        else
        {
            // The next send invites the contact of a one-to-one conversation again and waits.
            _remoteParticipantReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
            _reinviteContact = true;
        }
    }

    /// <summary>
    /// Returns true only for a conversation that has never been a group and has no voice or video.
    /// The id must also match the target's user id, or the target's username when one is known.
    /// </summary>
    private bool ShouldPreserveDirectConversationTarget(string userId)
    {
        if (_hasBeenGroupConversation || _isVoiceConversationActive || _isVideoConversationActive)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(userId))
        {
            return false;
        }

        return string.Equals(userId, _targetUserId, StringComparison.OrdinalIgnoreCase)
            || (!string.IsNullOrWhiteSpace(_targetUsername) && string.Equals(userId, _targetUsername, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Finds a roster entry by id, or by a username equal to the id, and creates one if there is
    /// none. It then overwrites the display name and, when given, the username and status, and
    /// finally re-sorts the roster.
    /// </summary>
    private void UpsertParticipantRosterEntry(string userId, string displayName, string? username = null, string? status = null)
    {
        var entry = _roster.FirstOrDefault(item =>
            string.Equals(item.UserId, userId, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(item.Username, userId, StringComparison.OrdinalIgnoreCase));
        var isNewEntry = entry is null;
        if (entry is null)
        {
            entry = new RosterEntry
            {
                UserId = userId,
                Username = username ?? userId
            };
            _roster.Add(entry);
        }

        if (!string.IsNullOrWhiteSpace(username))
        {
            entry.Username = username.Trim();
        }

        // The display name is always replaced, so a blank value clears it to empty rather than
        // keeping the old name.
        entry.DisplayName = string.IsNullOrWhiteSpace(displayName)
            ? string.Empty
            : displayName.Trim();

        // Status codes are trimmed and upper-cased, so " bsy " is stored as "BSY". A blank status
        // leaves an existing entry's status untouched.
        var normalizedStatus = string.IsNullOrWhiteSpace(status)
            ? null
            : status.Trim().ToUpperInvariant();
        if (!string.IsNullOrWhiteSpace(normalizedStatus))
        {
            entry.Status = normalizedStatus;
        }
        else if (isNewEntry)
        {
            // A new entry without a status gets the target's known status if it is the target.
            // Every other case gets "NLN".
            entry.Status = string.Equals(userId, _targetUserId, StringComparison.OrdinalIgnoreCase)
                ? (!string.IsNullOrWhiteSpace(_targetStatusCode) ? _targetStatusCode : "NLN")
                : (string.Equals(userId, _me, StringComparison.OrdinalIgnoreCase)
                    ? "NLN"
                    : "NLN");
        }
        SortParticipantRoster();
    }

    /// <summary>
    /// Orders the local user first, then everyone else by `PrimaryName` ignoring case; `OrderBy` is
    /// stable, so ties keep their previous order. The list is materialized before `Clear`, and the
    /// same collection object is refilled rather than replaced.
    /// </summary>
    private void SortParticipantRoster()
    {
        var ordered = _roster
            .OrderBy(entry => string.Equals(entry.UserId, _me, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(entry => entry.PrimaryName, StringComparer.OrdinalIgnoreCase)
            .ToList();
        _roster.Clear();
        foreach (var entry in ordered)
        {
            _roster.Add(entry);
        }
    }

    /// <summary>
    /// Builds the header text and window title from the remote participants. It falls back to the
    /// target fields when nobody remote is present yet.
    /// </summary>
    private void RefreshConversationHeader()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(RefreshConversationHeader);
            return;
        }

        var remoteParticipantIds = _participantNames.Keys
            .Where(userId => !string.Equals(userId, _me, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        string primary;
        string? secondary = null;

        // A single-person header is used when exactly one remote is present, or when none is
        // present but a target id is known.
        if (remoteParticipantIds.Count == 1 || (remoteParticipantIds.Count == 0 && !string.IsNullOrWhiteSpace(_targetUserId)))
        {
            var singleUserId = remoteParticipantIds.Count == 1
                ? remoteParticipantIds[0]
                : _targetUserId!;
            var singleDisplayName = ResolveParticipantDisplayName(singleUserId);
            var singleUsername = ResolveParticipantUsername(singleUserId) ?? _targetUsername;
            // The username appears as a bracketed second line only when both names exist and
            // differ ignoring case. "Bob" with "bob@x" shows "Bob" over "<bob@x>"; "bob" with
            // "BOB" shows just the username.
            if (!string.IsNullOrWhiteSpace(singleDisplayName) &&
                !string.IsNullOrWhiteSpace(singleUsername) &&
                !string.Equals(singleDisplayName, singleUsername, StringComparison.OrdinalIgnoreCase))
            {
                primary = singleDisplayName;
                secondary = $"<{singleUsername}>";
            }
            else
            {
                primary = singleUsername ?? singleDisplayName ?? _targetLabel;
            }
        }
        else
        {
            var labels = remoteParticipantIds
                .Select(ResolveParticipantLabel)
                .Where(label => !string.IsNullOrWhiteSpace(label))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Up to three distinct labels are listed in full; beyond that the rest are counted.
            // Five labels A–E give "A, B, C (+2)", and no labels falls back to `_targetLabel`.
            primary = labels.Count switch
            {
                0 => _targetLabel,
                <= 3 => string.Join(", ", labels),
                _ => $"{string.Join(", ", labels.Take(3))} (+{labels.Count - 3})"
            };
        }

        ConversationTargetPrimaryText.Text = primary;
        ConversationTargetSecondaryText.Text = secondary ?? string.Empty;
        ConversationTargetSecondaryText.Visibility = string.IsNullOrWhiteSpace(secondary)
            ? Visibility.Collapsed
            : Visibility.Visible;
        Title = $"{primary} - Conversation";
    }

    /// <summary>
    /// Shows a warning that the single peer may not reply, based on their status. The banner stays
    /// hidden for groups, when no peer is known, or for any status without a message.
    /// </summary>
    private void RefreshConversationAvailabilityBanner()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(RefreshConversationAvailabilityBanner);
            return;
        }

        if (GetRemoteParticipantCount() > 1 || _hasBeenGroupConversation)
        {
            ConversationAvailabilityBannerBorder.Visibility = Visibility.Collapsed;
            ConversationAvailabilityBannerText.Text = string.Empty;
            return;
        }

        var peerUserId = GetSingleRemoteParticipantUserId() ?? _targetUserId;
        if (string.IsNullOrWhiteSpace(peerUserId))
        {
            ConversationAvailabilityBannerBorder.Visibility = Visibility.Collapsed;
            ConversationAvailabilityBannerText.Text = string.Empty;
            return;
        }

        var status = ResolveConversationAvailabilityStatus(peerUserId);
        var peerLabel = ResolveConversationAvailabilityLabel(peerUserId);
        // Only these codes produce a banner. Any other code, including the "NLN" fallback, yields
        // null and hides it.
        var message = status switch
        {
            "FLN" or "HDN" => $"{peerLabel} may not reply because he or she appears to be offline.",
            "BSY" => $"{peerLabel} may not reply because his or her status is set to Busy.",
            "BRB" => $"{peerLabel} may not reply because his or her status is set to Be Right Back.",
            "AWY" => $"{peerLabel} may not reply because his or her status is set to Away.",
            "PHN" => $"{peerLabel} may not reply because his or her status is set to On The Phone.",
            "LUN" => $"{peerLabel} may not reply because his or her status is set to Out To Lunch.",
            _ => null
        };

        if (string.IsNullOrWhiteSpace(message))
        {
            ConversationAvailabilityBannerBorder.Visibility = Visibility.Collapsed;
            ConversationAvailabilityBannerText.Text = string.Empty;
            return;
        }

        ConversationAvailabilityBannerText.Text = message;
        ConversationAvailabilityBannerBorder.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Status lookup order: the roster entry's status, then the stored target status for the
    /// target, then "NLN".
    /// </summary>
    private string ResolveConversationAvailabilityStatus(string userId)
    {
        var roster = _roster.FirstOrDefault(entry =>
            string.Equals(entry.UserId, userId, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(entry.Username, userId, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(roster?.Status))
        {
            return roster.Status!;
        }

        if (string.Equals(userId, _targetUserId, StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(_targetStatusCode))
        {
            return _targetStatusCode!;
        }

        return "NLN";
    }

    /// <summary>
    /// Label lookup order: display name, then username, then the generic peer label.
    /// </summary>
    private string ResolveConversationAvailabilityLabel(string userId)
    {
        var displayName = ResolveParticipantDisplayName(userId);
        if (!string.IsNullOrWhiteSpace(displayName))
        {
            return displayName;
        }

        var username = ResolveParticipantUsername(userId);
        if (!string.IsNullOrWhiteSpace(username))
        {
            return username;
        }

        return ResolveConversationPeerLabel();
    }

    /// <summary>
    /// Applies a presence change from outside the window. Users absent from the roster are not
    /// added here; only the target status and any existing entry are updated.
    /// </summary>
    public void UpdateParticipantStatus(string userId, string statusCode)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => UpdateParticipantStatus(userId, statusCode));
            return;
        }

        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(statusCode))
        {
            return;
        }

        var normalized = statusCode.Trim().ToUpperInvariant();
        if (string.Equals(userId, _targetUserId, StringComparison.OrdinalIgnoreCase))
        {
            _targetStatusCode = normalized;
        }

        var roster = _roster.FirstOrDefault(entry =>
            string.Equals(entry.UserId, userId, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(entry.Username, userId, StringComparison.OrdinalIgnoreCase));
        if (roster is not null)
        {
            roster.Status = normalized;
        }
        RefreshConversationAvailabilityBanner();

        // "FLN" and "HDN" are treated as the peer being gone. An active voice or video session
        // ends only when the user is the target or the first remote participant found.
        var remoteParticipantMissing = normalized == "FLN" || normalized == "HDN";
        if (remoteParticipantMissing &&
            (string.Equals(userId, _targetUserId, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(userId, GetSingleRemoteParticipantUserId(), StringComparison.OrdinalIgnoreCase)) &&
            (_isVoiceConversationActive || _isVideoConversationActive))
        {
            EndUnexpectedRemoteMediaSession(
                _isVideoConversationActive ? MediaInviteMode.VideoAndVoice : MediaInviteMode.Voice,
                ResolveParticipantLabel(userId),
                "Mocha Messenger lost connection to the other computer.");
        }
    }

    /// <summary>
    /// The count includes the local user and is shown against the limit of 5. For example, three
    /// people in total shows "(3/5)".
    /// </summary>
    private void RefreshParticipantListVisibility()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(RefreshParticipantListVisibility);
            return;
        }

        var participantCount = GetParticipantUserIds().Count;
        var remoteParticipantCount = GetRemoteParticipantCount();
        _hasBeenGroupConversation = _hasBeenGroupConversation || remoteParticipantCount > 1;
        ParticipantsHeaderText.Text = $"People in this conversation ({participantCount}/{5})";
        // Once the chat has been a group, the list stays visible while at least one remote
        // remains. Three people dropping to one remote still shows it.
        var showForMultipleParticipants = remoteParticipantCount > 1 || (_hasBeenGroupConversation && remoteParticipantCount > 0);
        ParticipantListBorder.Visibility = _showSidebar && _showParticipantList && showForMultipleParticipants
            ? Visibility.Visible
            : Visibility.Collapsed;
        UpdateParticipantRosterHeight(participantCount, showForMultipleParticipants);
    }

    /// <summary>
    /// Inviting needs a handler and fewer than 5 people including yourself. Blocking and file
    /// sending need exactly one remote. The media buttons also stay enabled while a session or
    /// outgoing invite exists, so that they can stop or cancel it.
    /// </summary>
    private void RefreshActionAvailability()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(RefreshActionAvailability);
            return;
        }

        var participantCount = GetParticipantUserIds().Count;
        var remoteParticipantCount = GetRemoteParticipantCount();
        var canInviteParticipants = _inviteParticipantRequested is not null && participantCount < 5;
        var canBlockCurrentContact = _blockContactRequested is not null && remoteParticipantCount == 1;
        var canSendFiles = CanSendFiles();
        var canStartMedia = remoteParticipantCount == 1 ||
                            _isVoiceConversationActive ||
                            _isVideoConversationActive ||
                            _pendingOutgoingMediaInvite is not null;
        StartCameraButton.IsEnabled = canStartMedia;
        StartTalkingButton.IsEnabled = canStartMedia;
        InviteConversationMenuItem.IsEnabled = canInviteParticipants;
        InviteConversationSidebarButton.IsEnabled = canInviteParticipants;
        BlockToolbarButton.IsEnabled = canBlockCurrentContact;
        SendFileConversationMenuItem.IsEnabled = canSendFiles;
        SendFileSidebarButton.IsEnabled = canSendFiles;
    }

    private IReadOnlyCollection<string> GetParticipantUserIds()
    {
        if (!Dispatcher.CheckAccess())
        {
            return Dispatcher.Invoke(GetParticipantUserIds);
        }

        return _participantNames.Keys
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Unlike most helpers here, this one reads `_participantNames` without marshalling to the
    /// dispatcher, so callers are expected to be on the UI thread already.
    /// </summary>
    private int GetRemoteParticipantCount()
    {
        return _participantNames.Keys.Count(userId => !string.Equals(userId, _me, StringComparison.OrdinalIgnoreCase));
    }

    private bool CanSendFiles()
    {
        return GetRemoteParticipantCount() == 1;
    }

    /// <summary>
    /// With several remotes this returns whichever non-local key the map enumerates first. Callers
    /// use it where a single remote is expected.
    /// </summary>
    private string? GetSingleRemoteParticipantUserId()
    {
        return _participantNames.Keys.FirstOrDefault(userId => !string.Equals(userId, _me, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Label fallback order: the stored display name, then the target's display name or username,
    /// then the roster's primary name. Last come the local display name for yourself, or the target
    /// label (or the raw id if that label is blank).
    /// </summary>
    private string ResolveParticipantLabel(string userId)
    {
        if (!Dispatcher.CheckAccess())
        {
            return Dispatcher.Invoke(() => ResolveParticipantLabel(userId));
        }

        if (string.IsNullOrWhiteSpace(userId))
        {
            return _targetLabel;
        }

        if (_participantNames.TryGetValue(userId, out var displayName) && !string.IsNullOrWhiteSpace(displayName))
        {
            return displayName;
        }

        if (string.Equals(userId, _targetUserId, StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(_targetDisplayName))
        {
            return _targetDisplayName;
        }

        if (string.Equals(userId, _targetUserId, StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(_targetUsername))
        {
            return _targetUsername;
        }

        var entry = _roster.FirstOrDefault(roster =>
            string.Equals(roster.UserId, userId, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(roster.Username, userId, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(entry?.PrimaryName))
        {
            return entry.PrimaryName;
        }

        return string.Equals(userId, _me, StringComparison.OrdinalIgnoreCase)
            ? _myDisplayName
            : (string.IsNullOrWhiteSpace(_targetLabel) ? userId : _targetLabel);
    }

    private string ResolveLocalSenderLabel()
    {
        if (!string.IsNullOrWhiteSpace(_myDisplayName))
        {
            return _myDisplayName;
        }

        return _me;
    }

    /// <summary>
    /// Toggles the sidebar body and flips its arrow to match the expanded state.
    /// </summary>
    private void SetActionSidebarExpanded(bool expanded)
    {
        _isActionSidebarExpanded = expanded;
        ActionSidebarContent.Visibility = expanded
            ? Visibility.Visible
            : Visibility.Collapsed;
        ActionSidebarArrowText.Text = expanded ? "▲" : "▼";
    }

    private void ShowInformationMessage(string message)
    {
        MessageBox.Show(
            this,
            message,
            "Mocha Messenger",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    public void UpdateMessageGraphicsSetting(bool enabled)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => UpdateMessageGraphicsSetting(enabled));
            return;
        }

        ShowMessageGraphics = enabled;
    }

    public void QueueFileSend(string filePath)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => QueueFileSend(filePath));
            return;
        }

        // The returned task is discarded, so any failure in starting the send is not observed
        // here.
        _ = BeginFileSendFromPathAsync(filePath, false);
    }

    public void UpdateMessageStyle(MochaMessageStyle style)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => UpdateMessageStyle(style));
            return;
        }

        _messageStyle = style;
        ApplyMessageStyleToComposer();
    }

    /// <summary>
    /// Stores device and audio preferences, then lets the voice and video transports pick them up.
    /// Blank device names become null; the volume is clamped to 0–100. The microphone percent
    /// becomes a 0–1 scale, so 150 gives 1.0 and a slider value of 100, and -20 gives 0.
    /// </summary>
    public void UpdateMediaPreferences(
        string? preferredCameraName,
        string? preferredMicrophoneName,
        string? preferredSpeakerName,
        int preferredSpeakerVolumePercent,
        int preferredMicrophoneAdjustmentPercent,
        bool enableAcousticEchoCancellation)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => UpdateMediaPreferences(
                preferredCameraName,
                preferredMicrophoneName,
                preferredSpeakerName,
                preferredSpeakerVolumePercent,
                preferredMicrophoneAdjustmentPercent,
                enableAcousticEchoCancellation));
            return;
        }

        _preferredCameraName = string.IsNullOrWhiteSpace(preferredCameraName) ? null : preferredCameraName.Trim();
        _preferredMicrophoneName = string.IsNullOrWhiteSpace(preferredMicrophoneName) ? null : preferredMicrophoneName.Trim();
        _preferredSpeakerName = string.IsNullOrWhiteSpace(preferredSpeakerName) ? null : preferredSpeakerName.Trim();
        _enableAcousticEchoCancellation = enableAcousticEchoCancellation;
        _conversationSpeakerVolumePercent = Math.Clamp(preferredSpeakerVolumePercent, 0, 100);
        _conversationMicrophoneScale = Math.Clamp(preferredMicrophoneAdjustmentPercent / 100f, 0f, 1f);
        ConversationSpeakerSlider.Value = _conversationSpeakerVolumePercent;
        ConversationMicrophoneSlider.Value = Math.Clamp(preferredMicrophoneAdjustmentPercent, 0, 100);
        EnsureVoiceTransportState();
        EnsureVideoTransportState();
    }

    /// <summary>
    /// Scales whatever font size the style application leaves, rounded to two decimals. At Large,
    /// 10 becomes 11.8.
    /// </summary>
    private void ApplyMessageStyleToComposer()
    {
        MochaMessageFormatting.ApplyToTextBox(MessageTextBox, _messageStyle);
        MessageTextBox.FontSize = Math.Round(MessageTextBox.FontSize * GetConversationTextScale(), 2);
    }

    private void RefreshTextSizeMenuChecks()
    {
        LargestTextSizeMenuItem.IsChecked = _conversationTextSize == ConversationTextSize.Largest;
        LargeTextSizeMenuItem.IsChecked = _conversationTextSize == ConversationTextSize.Large;
        MediumTextSizeMenuItem.IsChecked = _conversationTextSize == ConversationTextSize.Medium;
        SmallerTextSizeMenuItem.IsChecked = _conversationTextSize == ConversationTextSize.Smaller;
        SmallestTextSizeMenuItem.IsChecked = _conversationTextSize == ConversationTextSize.Smallest;
    }

    /// <summary>
    /// Pushes the current scale into every transcript entry and the composer, then rebuilds the
    /// rows.
    /// </summary>
    private void ApplyConversationTextSize()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(ApplyConversationTextSize);
            return;
        }

        var scale = GetConversationTextScale();
        foreach (var entry in Transcript)
        {
            entry.ApplyTextSizeScale(scale);
        }

        ApplyMessageStyleToComposer();
        // Rebuilds the rows, so their emoticon images take the new size as well.
        TranscriptListBox.Items.Refresh();
    }

    /// <summary>
    /// "Smaller" is the 1.0 baseline, and any unlisted value also maps to 1.0.
    /// </summary>
    private double GetConversationTextScale()
    {
        return _conversationTextSize switch
        {
            ConversationTextSize.Largest => 1.35d,
            ConversationTextSize.Large => 1.18d,
            ConversationTextSize.Medium => 1.08d,
            ConversationTextSize.Smaller => 1.0d,
            ConversationTextSize.Smallest => 0.92d,
            _ => 1.0d
        };
    }

    private void ApplyToolbarVisibility()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(ApplyToolbarVisibility);
            return;
        }

        ConversationToolbarBorder.Visibility = _showToolbar
            ? Visibility.Visible
            : Visibility.Collapsed;
        ShowToolbarMenuItem.IsChecked = _showToolbar;
    }

    /// <summary>
    /// The sidebar column is fixed at 160 when shown and 0 when hidden. The participant list and
    /// media panels are refreshed afterwards because their visibility also depends on
    /// `_showSidebar`.
    /// </summary>
    private void ApplySidebarVisibility()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(ApplySidebarVisibility);
            return;
        }

        var visibility = _showSidebar ? Visibility.Visible : Visibility.Collapsed;
        ConversationSidebarColumn.Width = _showSidebar
            ? new GridLength(160)
            : new GridLength(0);
        ConversationSidebarGrid.Visibility = visibility;
        ActionSidebarBorder.Visibility = visibility;
        ShowSidebarMenuItem.IsChecked = _showSidebar;
        RefreshParticipantListVisibility();
        RefreshMediaStateUi();
    }

    /// <summary>
    /// Brings the media buttons, panels and menu items in line with the current session and invite
    /// state, then re-checks transports, the relay, and the diagnostic footer.
    /// </summary>
    private void RefreshMediaStateUi()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(RefreshMediaStateUi);
            return;
        }

        // A pending outgoing invite of the matching mode takes precedence and offers Cancel.
        // Otherwise the text shows Stop while that medium is active and Start when it is not.
        StartCameraButtonText.Text = _pendingOutgoingMediaInvite?.Mode == MediaInviteMode.VideoAndVoice
            ? "Cancel Camera"
            : (_isVideoConversationActive ? "Stop Camera" : "Start Camera");
        StartTalkingButtonText.Text = _pendingOutgoingMediaInvite?.Mode == MediaInviteMode.Voice
            ? "Cancel Talking"
            : (_isVoiceConversationActive ? "Stop Talking" : "Start Talking");
        StartCameraArrowText.Text = _isVideoConversationActive ? "▲" : "▼";
        StartTalkingArrowText.Text = _isVoiceConversationActive ? "▲" : "▼";
        CameraSessionBorder.Visibility = _showSidebar && _isVideoConversationActive ? Visibility.Visible : Visibility.Collapsed;
        TalkingSessionBorder.Visibility = _showSidebar && _isVoiceConversationActive ? Visibility.Visible : Visibility.Collapsed;
        ConversationCameraOptionsText.Visibility = _isVideoConversationActive ? Visibility.Visible : Visibility.Collapsed;
        StopSendingVideoMenuItem.IsEnabled = _isVideoConversationActive;
        StopSendingVideoContextMenuItem.IsEnabled = _isVideoConversationActive;
        // Picture-in-picture can be toggled while video runs, while a local preview frame exists,
        // or while a torn-out window is open.
        var canToggleInlineVideo = _isVideoConversationActive ||
                                   _hasLocalVideoPreviewFrame ||
                                   _pictureInPictureWindow is not null;
        ShowPictureInPictureMenuItem.IsEnabled = canToggleInlineVideo;
        ShowPictureInPictureMenuItem.IsChecked = _showPictureInPicture;
        ShowPictureInPictureContextMenuItem.IsEnabled = canToggleInlineVideo;
        ShowPictureInPictureContextMenuItem.IsChecked = _showPictureInPicture;
        var canToggleTearOut = _isVideoConversationActive || _pictureInPictureWindow is not null;
        PopOutPictureInPictureMenuItem.IsEnabled = canToggleTearOut;
        PopOutPictureInPictureMenuItem.IsChecked = _pictureInPictureWindow is not null;
        PopOutPictureInPictureContextMenuItem.IsEnabled = canToggleTearOut;
        PopOutPictureInPictureContextMenuItem.IsChecked = _pictureInPictureWindow is not null;
        EnsureVoiceTransportState();
        EnsureVideoTransportState();
        EnsureMediaRelayState();
        RefreshConversationDiagnosticFooter();
        NotifyMediaSessionStateChangedIfNeeded();
    }

    /// <summary>
    /// Disconnects the relay when no media conversation is active. Otherwise it starts a connection
    /// only when nothing is already ready, connecting, failed or reconnecting, so repeated UI
    /// refreshes do not launch duplicate attempts.
    /// </summary>
    private void EnsureMediaRelayState()
    {
        if (!HasActiveMediaConversation)
        {
            DisconnectMediaRelay();
            return;
        }

        if (AllDesiredMediaRelaysReady || AnyDesiredMediaRelayConnecting || AnyDesiredMediaRelayFailed || _isMediaReconnecting)
        {
            return;
        }

        _ = EnsureMediaRelayConnectedAsync();
    }

    private Task<bool> EnsureMediaRelayConnectedAsync()
    {
        return EnsureMediaRelayConnectedAsync(addFailureTranscript: true);
    }

    /// <summary>
    /// Needs stored session authentication and a connected host and port; without them it fails and
    /// can log a transcript line. The audio channel is connected before video, one after the other.
    /// A channel that is not wanted counts as ready, so a voice-only session leaves `videoReady`
    /// true.
    /// </summary>
    private async Task<bool> EnsureMediaRelayConnectedAsync(bool addFailureTranscript)
    {
        if (!HasActiveMediaConversation)
        {
            return false;
        }

        if (!_sb.HasStoredSessionAuthentication ||
            string.IsNullOrWhiteSpace(_sb.ConnectedHost) ||
            _sb.ConnectedPort <= 0)
        {
            if (addFailureTranscript)
            {
                AddErrorTranscriptLine("Mocha Messenger could not start the media relay for this conversation.");
            }

            return false;
        }

        var audioReady = !WantsAudioMediaRelay || _audioMediaConnectionReady;
        if (!audioReady)
        {
            audioReady = await EnsureMediaRelayChannelConnectedAsync("audio", addFailureTranscript);
        }

        var videoReady = !WantsVideoMediaRelay || _videoMediaConnectionReady;
        if (!videoReady)
        {
            videoReady = await EnsureMediaRelayChannelConnectedAsync("video", addFailureTranscript);
        }

        return audioReady && videoReady;
    }

    /// <summary>
    /// Pending reconnects are cancelled first, then both channels are closed.
    /// </summary>
    private void DisconnectMediaRelay()
    {
        CancelMediaRelayReconnect();
        DisconnectMediaRelayChannel("audio");
        DisconnectMediaRelayChannel("video");
    }
}
