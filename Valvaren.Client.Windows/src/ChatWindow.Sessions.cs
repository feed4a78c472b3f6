/*
 * Connects, tears down and tracks the audio and video media relays, keeps microphone, speaker,
 * camera and video timers in step with whether a voice or video conversation is active, and runs
 * the invite, answer and cancel exchange for one-to-one media conversations. Each channel first
 * tries a UDP relay using the stored session authentication and falls back to a TCP companion
 * connection. Per-channel ready, connecting and failed flags plus the transport kind are the
 * shared state these methods read and write, and every Close runs inside a raised
 * _suppressMediaDisconnectHandling window. An outgoing invite is held in
 * _pendingOutgoingMediaInvite until a "media-response" with the same inviteId arrives. An incoming
 * invite is held in _pendingIncomingMediaInvite until the toast, the message box or the timeout
 * answers it, and only the first of these sends a reply.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Valvaren.Protocol;

namespace Valvaren.Client.Windows;

public partial class ChatWindow
{
    /// <summary>
    /// Returns true when the channel ends up connected or the relay is not wanted for it, and false
    /// otherwise. A call made while another connect for the same channel is in flight also gets
    /// false. For example, with connecting=true, ready=false and the relay wanted, the early return
    /// gives false || false = false.
    /// </summary>
    private async Task<bool> EnsureMediaRelayChannelConnectedAsync(string mediaChannel, bool addFailureTranscript)
    {
        // Any value other than "audio" selects the video fields and handlers. For example, " Audio
        // " becomes "audio", while "video" or any other name takes the video branch.
        var normalizedChannel = mediaChannel.Trim().ToLowerInvariant();
        if (string.Equals(normalizedChannel, "audio", StringComparison.OrdinalIgnoreCase))
        {
            if (_audioMediaConnectionReady || _audioMediaConnectionConnecting || !WantsAudioMediaRelay)
            {
                return _audioMediaConnectionReady || !WantsAudioMediaRelay;
            }

            // Set before the first await so that a second caller arriving during the connect sees
            // the in-flight flag. A UDP success clears it there; the finally block at the end clears
            // it after the TCP attempt, on success and on failure alike.
            _audioMediaConnectionConnecting = true;
        }
        else
        {
            if (_videoMediaConnectionReady || _videoMediaConnectionConnecting || !WantsVideoMediaRelay)
            {
                // When the relay is not wanted, true is returned without touching any connection
                // state.
                return _videoMediaConnectionReady || !WantsVideoMediaRelay;
            }

            _videoMediaConnectionConnecting = true;
        }

        string? udpFailureMessage = null;
        // UDP is tried only when stored session credentials exist. Without them, control goes
        // straight to the TCP fallback with udpFailureMessage still null.
        if (_sb.TryGetStoredSessionAuthentication(out var storedSessionId, out var challenge, out var proof))
        {
            // The previous relay for this channel, or null on first use, is handed to the new one.
            // The new relay replaces the dictionary entry before connecting, so a failed attempt
            // is still the one recorded there.
            var udpRelay = new MochaUdpMediaRelayConnection(_latestMediaUdpByChannel.GetValueOrDefault(normalizedChannel));
            _latestMediaUdpByChannel[normalizedChannel] = udpRelay;
            if (string.Equals(normalizedChannel, "audio", StringComparison.OrdinalIgnoreCase))
            {
                // Handlers are attached before the connect, so they are in place before
                // FlushPending runs after authentication succeeds.
                udpRelay.MediaPacketReceived += OnAudioMediaUdpPacket;
                udpRelay.Disconnected += OnAudioMediaUdpDisconnected;
            }
            else
            {
                udpRelay.MediaPacketReceived += OnVideoMediaUdpPacket;
                // Only the video relay subscribes to key-frame requests, and the cleanup paths
                // below must remove that extra handler too.
                udpRelay.VideoKeyFrameRequested += OnVideoMediaUdpKeyFrameRequested;
                udpRelay.Disconnected += OnVideoMediaUdpDisconnected;
            }

            try
            {
                // The null-forgiving operators rely on TryGetStoredSessionAuthentication having
                // returned true for these out values.
                await udpRelay.ConnectAndAuthenticateAsync(
                    _sb.ConnectedHost,
                    _sb.ConnectedPort,
                    storedSessionId!,
                    challenge!,
                    proof!,
                    normalizedChannel);

                // Pending data is flushed before the relay is published in the channel fields and
                // marked ready.
                udpRelay.FlushPending();
                if (string.Equals(normalizedChannel, "audio", StringComparison.OrdinalIgnoreCase))
                {
                    _audioMediaUdp = udpRelay;
                    _audioMediaSb = null;
                    _audioMediaConnectionReady = true;
                    _audioMediaConnectionFailed = false;
                    // The connecting flag has to be cleared here because this return exits before
                    // the TCP try, whose finally block is the only other place that clears it.
                    _audioMediaConnectionConnecting = false;
                    _audioMediaTransportKind = "udp";
                    _lastAudioUdpFailureMessage = null;
                }
                else
                {
                    _videoMediaUdp = udpRelay;
                    _videoMediaSb = null;
                    _videoMediaConnectionReady = true;
                    _videoMediaConnectionFailed = false;
                    _videoMediaConnectionConnecting = false;
                    _videoMediaTransportKind = "udp";
                    _lastVideoUdpFailureMessage = null;
                }

                return true;
            }
            catch (Exception ex)
            {
                // The UDP error text is kept for the combined fallback transcript message and for
                // the per-channel last-failure field.
                udpFailureMessage = ex.Message;
                if (string.Equals(normalizedChannel, "audio", StringComparison.OrdinalIgnoreCase))
                {
                    _lastAudioUdpFailureMessage = ex.Message;
                }
                else
                {
                    _lastVideoUdpFailureMessage = ex.Message;
                }

                // Unsubscribe and Close are each wrapped in an empty catch, so an error while
                // cleaning up the failed UDP relay cannot stop the TCP fallback below.
                try
                {
                    if (string.Equals(normalizedChannel, "audio", StringComparison.OrdinalIgnoreCase))
                    {
                        udpRelay.MediaPacketReceived -= OnAudioMediaUdpPacket;
                        udpRelay.Disconnected -= OnAudioMediaUdpDisconnected;
                    }
                    else
                    {
                        udpRelay.MediaPacketReceived -= OnVideoMediaUdpPacket;
                        udpRelay.VideoKeyFrameRequested -= OnVideoMediaUdpKeyFrameRequested;
                        udpRelay.Disconnected -= OnVideoMediaUdpDisconnected;
                    }
                }
                catch
                {
                }

                // The suppress flag is raised only for the duration of Close and lowered in
                // finally, so it is cleared again even when Close throws.
                _suppressMediaDisconnectHandling = true;
                try
                {
                    udpRelay.Close();
                }
                catch
                {
                }
                finally
                {
                    _suppressMediaDisconnectHandling = false;
                }
            }
        }

        // The TCP path is reached both when UDP was not attempted and when it failed.
        var mediaSb = _sb.CreateCompanionConnection();
        if (string.Equals(normalizedChannel, "audio", StringComparison.OrdinalIgnoreCase))
        {
            mediaSb.PayloadReceived += OnAudioMediaSbPayload;
            mediaSb.Disconnected += OnAudioMediaSbDisconnected;
        }
        else
        {
            mediaSb.PayloadReceived += OnVideoMediaSbPayload;
            mediaSb.Disconnected += OnVideoMediaSbDisconnected;
        }

        try
        {
            await mediaSb.ConnectAsync(_sb.ConnectedHost, _sb.ConnectedPort);
            // A rejected media authentication is turned into an exception so that it goes through
            // the same cleanup and transcript path as a connection error.
            var accepted = await mediaSb.AuthenticateMediaAsync(normalizedChannel);
            if (!accepted)
            {
                throw new InvalidOperationException("The media relay connection was not accepted.");
            }

            mediaSb.FlushPending();
            if (string.Equals(normalizedChannel, "audio", StringComparison.OrdinalIgnoreCase))
            {
                // The UDP slot is nulled so that only the TCP connection is published for this
                // channel, with transport kind "tcp".
                _audioMediaUdp = null;
                _audioMediaSb = mediaSb;
                _audioMediaConnectionReady = true;
                _audioMediaConnectionFailed = false;
                _audioMediaTransportKind = "tcp";
                // The last-UDP-failure field is filled only when it is blank, so a message already
                // recorded there is kept. When UDP was never tried, udpFailureMessage is null.
                if (string.IsNullOrWhiteSpace(_lastAudioUdpFailureMessage))
                {
                    _lastAudioUdpFailureMessage = udpFailureMessage;
                }
            }
            else
            {
                _videoMediaUdp = null;
                _videoMediaSb = mediaSb;
                _videoMediaConnectionReady = true;
                _videoMediaConnectionFailed = false;
                _videoMediaTransportKind = "tcp";
                if (string.IsNullOrWhiteSpace(_lastVideoUdpFailureMessage))
                {
                    _lastVideoUdpFailureMessage = udpFailureMessage;
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            if (string.Equals(normalizedChannel, "audio", StringComparison.OrdinalIgnoreCase))
            {
                // The failed flag stays set after this cleanup. The ready flag and both transport
                // slots are cleared below, and the finally clears the connecting flag.
                _audioMediaConnectionFailed = true;
            }
            else
            {
                _videoMediaConnectionFailed = true;
            }

            try
            {
                if (string.Equals(normalizedChannel, "audio", StringComparison.OrdinalIgnoreCase))
                {
                    mediaSb.PayloadReceived -= OnAudioMediaSbPayload;
                    mediaSb.Disconnected -= OnAudioMediaSbDisconnected;
                }
                else
                {
                    mediaSb.PayloadReceived -= OnVideoMediaSbPayload;
                    mediaSb.Disconnected -= OnVideoMediaSbDisconnected;
                }
            }
            catch
            {
            }

            _suppressMediaDisconnectHandling = true;
            try
            {
                mediaSb.Close();
            }
            catch
            {
            }
            finally
            {
                _suppressMediaDisconnectHandling = false;
            }

            if (string.Equals(normalizedChannel, "audio", StringComparison.OrdinalIgnoreCase))
            {
                _audioMediaUdp = null;
                _audioMediaSb = null;
                _audioMediaConnectionReady = false;
                _audioMediaTransportKind = null;
            }
            else
            {
                _videoMediaUdp = null;
                _videoMediaSb = null;
                _videoMediaConnectionReady = false;
                _videoMediaTransportKind = null;
            }
            // The transcript line is added only when the caller asked for it and a media
            // conversation is active. When UDP was also tried, both errors are shown, for example
            // "UDP: X; TCP: Y"; otherwise only the TCP error appears.
            if (addFailureTranscript && HasActiveMediaConversation)
            {
                var fallbackDetails = string.IsNullOrWhiteSpace(udpFailureMessage)
                    ? ex.Message
                    : $"UDP: {udpFailureMessage}; TCP: {ex.Message}";
                AddPendingTranscriptLine(
                    $"Mocha Messenger could not connect the {normalizedChannel} relay: {fallbackDetails} Using compatibility {normalizedChannel} transport instead.");
            }

            return false;
        }
        finally
        {
            // This finally runs on the TCP success return and on the failure return alike, so the
            // connecting flag set at the top is cleared either way.
            if (string.Equals(normalizedChannel, "audio", StringComparison.OrdinalIgnoreCase))
            {
                _audioMediaConnectionConnecting = false;
            }
            else
            {
                _videoMediaConnectionConnecting = false;
            }
        }
    }

    /// <summary>
    /// Both connection objects are read into locals first, then the channel fields are reset, and
    /// only then are the captured connections unsubscribed and closed. Calling this for a channel
    /// with no connections just resets its flags.
    /// </summary>
    private void DisconnectMediaRelayChannel(string mediaChannel)
    {
        var normalizedChannel = mediaChannel.Trim().ToLowerInvariant();
        var connection = string.Equals(normalizedChannel, "audio", StringComparison.OrdinalIgnoreCase) ? _audioMediaSb : _videoMediaSb;
        var udpConnection = string.Equals(normalizedChannel, "audio", StringComparison.OrdinalIgnoreCase) ? _audioMediaUdp : _videoMediaUdp;
        if (connection is null)
        {
            if (string.Equals(normalizedChannel, "audio", StringComparison.OrdinalIgnoreCase))
            {
                _audioMediaConnectionReady = false;
                _audioMediaConnectionConnecting = false;
                _audioMediaConnectionFailed = false;
                _audioMediaTransportKind = null;
            }
            else
            {
                _videoMediaConnectionReady = false;
                _videoMediaConnectionConnecting = false;
                _videoMediaConnectionFailed = false;
                _videoMediaTransportKind = null;
            }
        }

        // The state is cleared before Close runs, so the channel already reads as not ready and
        // not connecting while the connections shut down.
        if (string.Equals(normalizedChannel, "audio", StringComparison.OrdinalIgnoreCase))
        {
            _audioMediaSb = null;
            _audioMediaUdp = null;
            _audioMediaConnectionReady = false;
            _audioMediaConnectionConnecting = false;
            _audioMediaConnectionFailed = false;
            _audioMediaTransportKind = null;
        }
        else
        {
            _videoMediaSb = null;
            _videoMediaUdp = null;
            _videoMediaConnectionReady = false;
            _videoMediaConnectionConnecting = false;
            _videoMediaConnectionFailed = false;
            _videoMediaTransportKind = null;
        }

        // One suppress window covers both closes. A throw anywhere inside ends the remaining
        // teardown steps at that point, and the finally still lowers the flag.
        _suppressMediaDisconnectHandling = true;
        try
        {
            if (connection is not null)
            {
                if (string.Equals(normalizedChannel, "audio", StringComparison.OrdinalIgnoreCase))
                {
                    connection.PayloadReceived -= OnAudioMediaSbPayload;
                    connection.Disconnected -= OnAudioMediaSbDisconnected;
                }
                else
                {
                    connection.PayloadReceived -= OnVideoMediaSbPayload;
                    connection.Disconnected -= OnVideoMediaSbDisconnected;
                }
            }

            connection?.Close();
            if (udpConnection is not null)
            {
                if (string.Equals(normalizedChannel, "audio", StringComparison.OrdinalIgnoreCase))
                {
                    udpConnection.MediaPacketReceived -= OnAudioMediaUdpPacket;
                    udpConnection.Disconnected -= OnAudioMediaUdpDisconnected;
                }
                else
                {
                    udpConnection.MediaPacketReceived -= OnVideoMediaUdpPacket;
                    udpConnection.VideoKeyFrameRequested -= OnVideoMediaUdpKeyFrameRequested;
                    udpConnection.Disconnected -= OnVideoMediaUdpDisconnected;
                }

                udpConnection.Close();
            }
        }
        catch
        {
        }
        finally
        {
            _suppressMediaDisconnectHandling = false;
        }
    }

    /// <summary>
    /// Brings the voice devices into line with _isVoiceConversationActive. When voice is inactive,
    /// everything is stopped and reset; otherwise playback and capture are ensured.
    /// </summary>
    private void EnsureVoiceTransportState()
    {
        if (!_isVoiceConversationActive)
        {
            _conversationMicrophoneMonitor.Stop();
            // -1 is the value this code uses for "no active device", matching the camera reset in
            // StopLocalCameraPreview.
            _activeMicrophoneDeviceId = -1;
            _conversationSpeakerPlayer.Stop();
            _activeSpeakerDeviceId = -1;
            _activeVoiceCodecSession?.Dispose();
            _activeVoiceCodecSession = null;
            // Audio settings fall back to LegacyPcm, and the Opus noise-reduction state is reset,
            // so the next conversation starts from defaults.
            _activeMediaAudioSettings = MochaMediaAudioSettings.LegacyPcm;
            _opusNoiseReduction.Reset();
            // The queue and the pump-running flag are reset together under
            // _outgoingAudioQueueSync, so a cleared queue is never paired with a pump still marked
            // running.
            lock (_outgoingAudioQueueSync)
            {
                _outgoingAudioQueue.Clear();
                _outgoingAudioPumpRunning = false;
            }
            return;
        }

        EnsureSpeakerPlaybackReady();
        EnsureMicrophoneCaptureReady();
    }

    /// <summary>
    /// Brings the video side into line with _isVideoConversationActive. When video is inactive,
    /// timers, queues, jitter buffer, camera, send loop and codec session are all reset; otherwise
    /// the camera, send loop and render timers are started.
    /// </summary>
    private void EnsureVideoTransportState()
    {
        if (!_isVideoConversationActive)
        {
            _remoteVideoStatusTimer.Stop();
            _remoteVideoRenderTimer.Stop();
            _videoConversationStartedUtc = DateTime.MinValue;
            _lastRemoteVideoFrameUtc = DateTime.MinValue;
            _incomingRemoteVideoUiQueue.Clear();
            // The UI-dispatch-queued flag is reset to 0 atomically with Interlocked.Exchange,
            // alongside clearing the queue it guards.
            Interlocked.Exchange(ref _incomingRemoteVideoUiDispatchQueued, 0);
            _pendingRemoteVideoFrames.Clear();
            _incomingVideoJitterBuffer.Reset();
            StopLocalCameraPreview();
            StopVideoFrameSendLoop();
            _activeMediaVideoSettings = MochaMediaVideoSettings.LegacyJpeg;
            _activeVp8VideoCodecSession?.Dispose();
            _activeVp8VideoCodecSession = null;
            ClearRemoteVideoFrame();
            return;
        }

        // DateTime.MinValue marks "not started", so the start time is stamped only on the first
        // call after the conversation becomes active, not on later refreshes.
        if (_videoConversationStartedUtc == DateTime.MinValue)
        {
            _videoConversationStartedUtc = DateTime.UtcNow;
        }

        TryStartLocalCameraPreview();
        StartVideoFrameSendLoop();
        if (!_remoteVideoStatusTimer.IsEnabled)
        {
            _remoteVideoStatusTimer.Start();
        }

        // The render interval follows the negotiated frame interval but never drops below 33 ms.
        // For example, 20 gives 33 ms and 66 gives 66 ms.
        _remoteVideoRenderTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(_activeMediaVideoSettings.FrameIntervalMs, 33));
        if (!_remoteVideoRenderTimer.IsEnabled)
        {
            _remoteVideoRenderTimer.Start();
        }

        // The capture-failure counter restarts from zero every time the video state is ensured as
        // active.
        _consecutiveVideoCaptureFailures = 0;
        UpdateRemoteVideoSurfaceVisibility();
    }

    /// <summary>
    /// Target size is the larger of the negotiated size and the VideoFrameWidth/VideoFrameHeight
    /// constants, and the preview rate uses the same 33 ms floor as the render timer.
    /// </summary>
    private void TryStartLocalCameraPreview()
    {
        SetCameraPlaceholderText(DefaultVideoPlaceholderText);
        var videoDevice = ResolvePreferredVideoDevice();
        var targetWidth = Math.Max(_activeMediaVideoSettings.FrameWidth, VideoFrameWidth);
        var targetHeight = Math.Max(_activeMediaVideoSettings.FrameHeight, VideoFrameHeight);
        var targetInterval = Math.Max(_activeMediaVideoSettings.FrameIntervalMs, 33);

        // With no usable video device, the preview is stopped and the surface visibility
        // refreshed; the placeholder keeps the default text set above.
        if (videoDevice is null)
        {
            StopLocalCameraPreview();
            UpdateRemoteVideoSurfaceVisibility();
            return;
        }

        // A live capture is torn down when the device or any of width, height or rate differs, so
        // it can be reopened below with the new settings.
        if (_conversationCameraCapture.IsConnected)
        {
            if (_activeCameraDeviceId != videoDevice.Id ||
                _conversationCameraCapture.CaptureWidth != targetWidth ||
                _conversationCameraCapture.CaptureHeight != targetHeight ||
                _conversationCameraCapture.PreviewRateMs != targetInterval)
            {
                _conversationCameraCapture.Disconnect();
                _activeCameraDeviceId = -1;
                ClearLocalVideoPreview();
            }
        }

        // The short-circuit reuses a capture that survived the check above. Only when there is no
        // such capture is ConnectDevice called, and the device id is recorded only after one of
        // these succeeds.
        if ((_conversationCameraCapture.IsConnected && _activeCameraDeviceId == videoDevice.Id) ||
            _conversationCameraCapture.ConnectDevice(videoDevice.Id, targetWidth, targetHeight, targetInterval))
        {
            _activeCameraDeviceId = videoDevice.Id;
            UpdateRemoteVideoSurfaceVisibility();
            return;
        }

        // If the connect failed, the capture state is reset and a failure message replaces the
        // placeholder text.
        StopLocalCameraPreview();
        SetCameraPlaceholderText("Mocha Messenger could not start the selected camera.");
        UpdateRemoteVideoSurfaceVisibility();
    }

    private void StopLocalCameraPreview()
    {
        _conversationCameraCapture.Disconnect();
        _activeCameraDeviceId = -1;
        ClearLocalVideoPreview();
    }

    /// <summary>
    /// Runs only when there is exactly one remote participant and no outgoing invite is pending.
    /// The pending invite is set before the first await, so a repeated start during the send
    /// returns at the pending check.
    /// </summary>
    private async Task StartMediaConversationAsync(MediaInviteMode mode)
    {
        if (GetRemoteParticipantCount() != 1)
        {
            ShowInformationMessage("Voice and video conversations are only available in one-to-one chats right now.");
            return;
        }

        if (_pendingOutgoingMediaInvite is not null)
        {
            return;
        }

        var recipientUserId = GetSingleRemoteParticipantUserId();
        if (string.IsNullOrWhiteSpace(recipientUserId))
        {
            AddErrorTranscriptLine("Nobody else is connected to this conversation right now.");
            return;
        }

        var remoteLabel = ResolveParticipantLabel(recipientUserId);
        // The "N" format gives 32 hex digits without hyphens. The same inviteId is matched
        // case-insensitively against the response later.
        var inviteId = Guid.NewGuid().ToString("N");
        var preferredAudioSettings = GetPreferredOutgoingMediaAudioSettings();
        // For voice-only invites the video settings are LegacyJpeg and are not sent, because every
        // video field in the payload is null in that mode.
        var preferredVideoSettings = mode == MediaInviteMode.VideoAndVoice
            ? MochaVideoCodecSupport.GetPreferredOutgoingVideoSettings()
            : MochaMediaVideoSettings.LegacyJpeg;
        _pendingOutgoingMediaInvite = new PendingMediaInvite(inviteId, mode, recipientUserId, remoteLabel);
        _footerStatusText = "Connecting with " + remoteLabel + "'s computer...";
        RefreshConversationFooter();
        RefreshMediaStateUi();
        AddPendingTranscriptLine(
            $"You have asked to have a {DescribeMediaConversation(mode)} conversation with {remoteLabel}. Please wait for a response or cancel the pending invitation.");

        try
        {
            await WaitForRemoteParticipantAsync();
            // An invite canceled while the contact was invited again is not sent.
            if (_pendingOutgoingMediaInvite?.InviteId != inviteId)
            {
                return;
            }

            await SendConversationPayloadAsync(new
            {
                kind = "media-invite",
                inviteId,
                mode = ToWireMediaMode(mode),
                audioCodecs = GetSupportedOutgoingAudioCodecs(),
                preferredAudioCodec = preferredAudioSettings.WireCodecName,
                audioSampleRate = preferredAudioSettings.SampleRate,
                audioChannels = preferredAudioSettings.Channels,
                audioFrameDurationMs = preferredAudioSettings.FrameDurationMs,
                videoCodecs = mode == MediaInviteMode.VideoAndVoice
                    ? MochaVideoCodecSupport.GetSupportedOutgoingVideoCodecs()
                    : null,
                preferredVideoCodec = mode == MediaInviteMode.VideoAndVoice ? preferredVideoSettings.WireCodecName : null,
                videoFrameWidth = mode == MediaInviteMode.VideoAndVoice ? preferredVideoSettings.FrameWidth : (int?)null,
                videoFrameHeight = mode == MediaInviteMode.VideoAndVoice ? preferredVideoSettings.FrameHeight : (int?)null,
                videoFrameIntervalMs = mode == MediaInviteMode.VideoAndVoice ? preferredVideoSettings.FrameIntervalMs : (int?)null
            });
        }
        catch (Exception ex)
        {
            // On any failure, including the send, the pending invite and footer status are cleared
            // so that another start is allowed.
            _pendingOutgoingMediaInvite = null;
            _footerStatusText = null;
            RefreshConversationFooter();
            RefreshMediaStateUi();
            AddErrorTranscriptLine($"Could not start a {DescribeMediaConversation(mode)} conversation with {remoteLabel}: {ex.Message}");
        }
    }

    /// <summary>
    /// Local state is cleared and the transcript updated before the cancel is sent. A send failure
    /// is swallowed, so the local cancel stands regardless.
    /// </summary>
    private async Task CancelPendingOutgoingMediaInviteAsync()
    {
        var invite = _pendingOutgoingMediaInvite;
        if (invite is null)
        {
            return;
        }

        _pendingOutgoingMediaInvite = null;
        _footerStatusText = null;
        RefreshConversationFooter();
        RefreshMediaStateUi();
        AddErrorTranscriptLine($"You have canceled your invitation to {invite.RemoteLabel} to start a {DescribeMediaConversation(invite.Mode)} conversation.");
        try
        {
            await SendConversationPayloadAsync(new
            {
                kind = "media-cancel",
                inviteId = invite.InviteId,
                mode = ToWireMediaMode(invite.Mode),
                reason = "canceled"
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// With an invite pending, this acts as a cancel. Otherwise it either ends the whole
    /// conversation or, when video is active and voice is kept, only stops the video.
    /// </summary>
    private async Task EndMediaConversationAsync(bool endVoiceConversation)
    {
        if (_pendingOutgoingMediaInvite is not null)
        {
            await CancelPendingOutgoingMediaInviteAsync();
            return;
        }

        if (!_isVoiceConversationActive && !_isVideoConversationActive)
        {
            return;
        }

        var remoteLabel = ResolveConversationPeerLabel();
        // Tracing the cases: endVoice=false with video active gives conversationEnded=false, mode
        // VideoAndVoice and reason "camera-stopped". endVoice=true with video active gives ended
        // with VideoAndVoice. endVoice=false with video inactive gives ended with Voice.
        var conversationEnded = endVoiceConversation || !_isVideoConversationActive;
        var mode = endVoiceConversation || !_isVideoConversationActive
            ? (_isVideoConversationActive ? MediaInviteMode.VideoAndVoice : MediaInviteMode.Voice)
            : MediaInviteMode.VideoAndVoice;
        // A fresh id is generated here, so this cancel is not matched to the id of the invite that
        // started the conversation.
        var inviteId = Guid.NewGuid().ToString("N");

        if (conversationEnded)
        {
            AddErrorTranscriptLine($"The {DescribeMediaConversation(mode)} conversation with {remoteLabel} has ended.");
            _isVoiceConversationActive = false;
            _isVideoConversationActive = false;
            _footerStatusText = null;
        }
        else
        {
            AddErrorTranscriptLine($"You have stopped sending video to {remoteLabel}.");
            _isVideoConversationActive = false;
        }

        RefreshConversationFooter();
        RefreshMediaStateUi();
        // The local flags are already cleared before the peer is told, and a send failure is
        // ignored.
        try
        {
            await SendConversationPayloadAsync(new
            {
                kind = "media-cancel",
                inviteId,
                mode = ToWireMediaMode(mode),
                reason = conversationEnded ? "ended" : "camera-stopped"
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Invites with a missing id or an unparseable mode are dropped without a reply. For valid
    /// invites, the transcript line is written on the dispatcher before the busy check, so a
    /// busy-declined invite still appears there.
    /// </summary>
    private async Task HandleIncomingMediaInviteAsync(string fromUserId, JsonElement root)
    {
        var inviteId = TryGetString(root, "inviteId");
        var mode = ParseMediaInviteMode(TryGetString(root, "mode"));
        if (string.IsNullOrWhiteSpace(inviteId) || mode is null)
        {
            return;
        }

        var senderLabel = ResolveParticipantLabel(fromUserId);
        var shouldRaiseToast = await Dispatcher.InvokeAsync(() =>
        {
            var windowIsActive = IsVisible && IsActive && WindowState != WindowState.Minimized;
            EnsureConversationVisibleForIncomingMessage(fromUserId, windowIsActive);
            AddPendingTranscriptLine(senderLabel + " would like to have a " + DescribeMediaConversation(mode.Value) + " conversation with you. Do you want to accept or decline the invitation?");
            // A toast is wanted only when the window is hidden, inactive or minimized.
            return !windowIsActive;
        });

        // Any pending invite in either direction makes this a "busy" decline, and the new invite
        // is not stored.
        if (_pendingIncomingMediaInvite is not null || _pendingOutgoingMediaInvite is not null)
        {
            await SendConversationPayloadAsync(new
            {
                kind = "media-response",
                inviteId,
                mode = ToWireMediaMode(mode.Value),
                accepted = false,
                reason = "busy"
            });
            return;
        }

        var acceptedAudioSettings = ResolveIncomingMediaAudioSettings(root);
        var acceptedVideoSettings = mode == MediaInviteMode.VideoAndVoice
            ? ResolveIncomingMediaVideoSettings(root)
            : MochaMediaVideoSettings.LegacyJpeg;
        _pendingIncomingMediaInvite = new PendingMediaInvite(inviteId, mode.Value, fromUserId, senderLabel);
        // The timeout starts before any prompt is shown, so an unanswered toast or message box
        // still ends as a missed call.
        StartPendingIncomingMediaInviteTimeout(inviteId, acceptedAudioSettings, acceptedVideoSettings);

        if (shouldRaiseToast)
        {
            // The toast callback reports whether it showed a toast. When no callback is set, or it
            // returns false, control falls through to the modal prompt below.
            bool toastHandled = await Dispatcher.InvokeAsync(() =>
            {
                if (_incomingMediaInviteToastRequested is null)
                {
                    return false;
                }

                var promptText = senderLabel + " would like to start a " + DescribeMediaConversation(mode.Value) + " conversation with you.";
                return _incomingMediaInviteToastRequested(
                    senderLabel,
                    promptText,
                    () => ObserveBackgroundTask(
                        AnswerPendingIncomingMediaInviteAsync(inviteId, true, acceptedAudioSettings, acceptedVideoSettings, answeredFromToast: true),
                        "accept the incoming call"),
                    () => ObserveBackgroundTask(
                        AnswerPendingIncomingMediaInviteAsync(inviteId, false, acceptedAudioSettings, acceptedVideoSettings, answeredFromToast: true),
                        "decline the incoming call"),
                    shouldRaiseToast);
            });
            if (toastHandled)
            {
                return;
            }
        }

        var result = await Dispatcher.InvokeAsync(() =>
        {
            var promptText =
                senderLabel + " would like to have a " + DescribeMediaConversation(mode.Value) + " conversation with you.\r\n\r\n" +
                "Do you want to accept this invitation?";
            return ShowIncomingMediaInvitePrompt(promptText);
        });
        // Only Yes accepts; any other result is sent as a decline. If the timeout already claimed
        // the invite, this call finds nothing to answer and returns.
        await AnswerPendingIncomingMediaInviteAsync(
            inviteId,
            result == MessageBoxResult.Yes,
            acceptedAudioSettings,
            acceptedVideoSettings,
            answeredFromToast: false);
    }

    /// <summary>
    /// Any earlier timeout is canceled first, so at most one timeout token source is stored at a
    /// time. After IncomingMediaInviteToastTimeout the invite is answered as a decline with
    /// timedOut set, which is sent as reason "missed".
    /// </summary>
    private void StartPendingIncomingMediaInviteTimeout(
        string inviteId,
        MochaMediaAudioSettings acceptedAudioSettings,
        MochaMediaVideoSettings acceptedVideoSettings)
    {
        CancelPendingIncomingMediaInviteTimeout();

        var timeoutCts = new CancellationTokenSource();
        _pendingIncomingMediaInviteTimeoutCts = timeoutCts;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(IncomingMediaInviteToastTimeout, timeoutCts.Token);
                await AnswerPendingIncomingMediaInviteAsync(
                    inviteId,
                    accepted: false,
                    acceptedAudioSettings,
                    acceptedVideoSettings,
                    answeredFromToast: false,
                    timedOut: true);
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    /// <summary>
    /// The invite is claimed on the dispatcher only if its id still matches, and it is cleared in
    /// the same step. The first caller among toast, prompt and timeout sends the reply, and any
    /// later caller returns early.
    /// </summary>
    private async Task AnswerPendingIncomingMediaInviteAsync(
        string inviteId,
        bool accepted,
        MochaMediaAudioSettings acceptedAudioSettings,
        MochaMediaVideoSettings acceptedVideoSettings,
        bool answeredFromToast,
        bool timedOut = false)
    {
        PendingMediaInvite? invite = null;
        await Dispatcher.InvokeAsync(() =>
        {
            if (_pendingIncomingMediaInvite is null ||
                !string.Equals(_pendingIncomingMediaInvite.InviteId, inviteId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            invite = _pendingIncomingMediaInvite;
            _pendingIncomingMediaInvite = null;
            // The timeout is canceled in the same dispatcher step that claims the invite,
            // including when the timeout itself is the caller.
            CancelPendingIncomingMediaInviteTimeout();
        });

        if (invite is null ||
            !string.Equals(invite.InviteId, inviteId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            // Codec fields are sent only on acceptance, and video fields only for a VideoAndVoice
            // invite. Reason is "missed" on timeout and otherwise "accepted" or "declined".
            await SendConversationPayloadAsync(new
            {
                kind = "media-response",
                inviteId,
                mode = ToWireMediaMode(invite.Mode),
                accepted,
                reason = timedOut ? "missed" : (accepted ? "accepted" : "declined"),
                acceptedAudioCodec = accepted ? acceptedAudioSettings.WireCodecName : null,
                audioSampleRate = accepted ? acceptedAudioSettings.SampleRate : (uint?)null,
                audioChannels = accepted ? acceptedAudioSettings.Channels : (ushort?)null,
                audioFrameDurationMs = accepted ? acceptedAudioSettings.FrameDurationMs : (int?)null,
                acceptedVideoCodec = accepted && invite.Mode == MediaInviteMode.VideoAndVoice ? acceptedVideoSettings.WireCodecName : null,
                videoFrameWidth = accepted && invite.Mode == MediaInviteMode.VideoAndVoice ? acceptedVideoSettings.FrameWidth : (int?)null,
                videoFrameHeight = accepted && invite.Mode == MediaInviteMode.VideoAndVoice ? acceptedVideoSettings.FrameHeight : (int?)null,
                videoFrameIntervalMs = accepted && invite.Mode == MediaInviteMode.VideoAndVoice ? acceptedVideoSettings.FrameIntervalMs : (int?)null
            });
        }
        catch (Exception ex)
        {
            // The invite has already been cleared, so a failed send is reported and is not retried
            // by the other answer paths.
            AddErrorTranscriptLine("Mocha Messenger could not answer the " + DescribeMediaConversation(invite.Mode) + " invitation: " + ex.Message);
            return;
        }

        if (accepted)
        {
            await Dispatcher.InvokeAsync(() =>
            {
                AddPendingTranscriptLine($"You have accepted the request from {invite.RemoteLabel} to have a {DescribeMediaConversation(invite.Mode)} conversation.");
                // Only the toast path brings the window forward here; the prompt path already
                // raised it before showing the message box.
                if (answeredFromToast)
                {
                    BringWindowToFront();
                }

                ApplyAcceptedMediaState(
                    invite.Mode,
                    invite.RemoteLabel,
                    acceptedAudioSettings,
                    acceptedVideoSettings);
            });
        }
        else
        {
            await Dispatcher.InvokeAsync(() =>
            {
                if (timedOut)
                {
                    AddErrorTranscriptLine($"You missed the invitation to start a {DescribeMediaConversation(invite.Mode)} conversation with {invite.RemoteLabel}.");
                }
                else
                {
                    AddErrorTranscriptLine($"You declined the invitation to start a {DescribeMediaConversation(invite.Mode)} conversation with {invite.RemoteLabel}.");
                }
            });
        }
    }

    /// <summary>
    /// Cancels, disposes and forgets the timeout token source; with none stored, all three steps do
    /// nothing.
    /// </summary>
    private void CancelPendingIncomingMediaInviteTimeout()
    {
        _pendingIncomingMediaInviteTimeoutCts?.Cancel();
        _pendingIncomingMediaInviteTimeoutCts?.Dispose();
        _pendingIncomingMediaInviteTimeoutCts = null;
    }

    /// <summary>
    /// Restores, raises and activates the window so the owned message box appears in front, with
    /// Yes as the default button. If any of that throws, an ownerless message box is shown instead,
    /// and Topmost is reset in every case.
    /// </summary>
    private MessageBoxResult ShowIncomingMediaInvitePrompt(string promptText)
    {
        try
        {
            if (!IsVisible)
            {
                Show();
            }

            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }

            BringWindowToFront();
            Topmost = true;
            Activate();
            Focus();
            return MessageBox.Show(this, promptText, "Mocha Messenger", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);
        }
        catch
        {
            return MessageBox.Show(promptText, "Mocha Messenger", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);
        }
        finally
        {
            Topmost = false;
        }
    }

    /// <summary>
    /// Responses are ignored unless their inviteId matches the pending outgoing invite
    /// case-insensitively, so stale or repeated responses have no effect.
    /// </summary>
    private void HandleIncomingMediaResponse(string fromUserId, JsonElement root)
    {
        var inviteId = TryGetString(root, "inviteId");
        var mode = ParseMediaInviteMode(TryGetString(root, "mode"));
        var accepted = TryGetBool(root, "accepted");
        var reason = TryGetString(root, "reason");

        if (string.IsNullOrWhiteSpace(inviteId) ||
            mode is null ||
            _pendingOutgoingMediaInvite is null ||
            !string.Equals(_pendingOutgoingMediaInvite.InviteId, inviteId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The pending invite is cleared before branching, so a second response with the same id is
        // ignored.
        _pendingOutgoingMediaInvite = null;
        RefreshMediaStateUi();
        var remoteLabel = ResolveParticipantLabel(fromUserId);

        if (accepted)
        {
            // Accepted settings come from the response. Voice-only responses use LegacyJpeg for
            // video.
            var audioSettings = ResolveAcceptedOutgoingMediaAudioSettings(root);
            var videoSettings = mode == MediaInviteMode.VideoAndVoice
                ? ResolveAcceptedOutgoingMediaVideoSettings(root)
                : MochaMediaVideoSettings.LegacyJpeg;
            AddPendingTranscriptLine($"{remoteLabel} has accepted your request to have a {DescribeMediaConversation(mode.Value)} conversation.");
            ApplyAcceptedMediaState(mode.Value, remoteLabel, audioSettings, videoSettings);
            return;
        }

        _footerStatusText = null;
        RefreshConversationFooter();
        // Only reason "busy" gives the not-available wording; any other reason, including "missed"
        // or none at all, is reported as declined.
        var rejectionText = string.Equals(reason, "busy", StringComparison.OrdinalIgnoreCase)
            ? remoteLabel + " is not available for a " + DescribeMediaConversation(mode.Value) + " conversation right now."
            : remoteLabel + " declined your invitation to start a " + DescribeMediaConversation(mode.Value) + " conversation.";
        AddErrorTranscriptLine(rejectionText);
    }

}
