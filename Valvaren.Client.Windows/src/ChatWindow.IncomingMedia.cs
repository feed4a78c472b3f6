/*
 * Runs the media half of a chat conversation. It reacts to a peer's cancel or end messages, builds
 * audio and video codec settings from invite and accept JSON, reconnects the media relay, and
 * plays received audio and video. Incoming audio may pass through a jitter buffer, is decoded by
 * the active voice codec session (with missing-frame decoding for gaps), and is fed to the speaker
 * player. Incoming video is decoded on the calling thread and handed to the dispatcher through a
 * concurrent queue guarded by an interlocked flag. It can then be reordered by a video jitter
 * buffer and is held in a three-frame render queue that a timer drains. The active codec sessions,
 * settings, the voice and video active flags and the diagnostic counters are shared by all paths,
 * and ApplyAcceptedMediaState must run first or incoming media is dropped for lack of a codec
 * session or active flag.
 */
#nullable disable
#pragma warning disable

using Valvaren.Protocol;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using WinFormsRichTextBox = System.Windows.Forms.RichTextBox;

namespace Valvaren.Client.Windows
{
    public partial class ChatWindow : Window
    {
        /// <summary>
        /// Branches are tried in a fixed order and the first match returns: a pending outgoing
        /// invite, a pending incoming invite, a "dropped" reason, a "camera-stopped" reason, and
        /// finally an ordinary end of an active call. A message that matches none of these while no
        /// call is active changes nothing and writes no transcript line.
        /// </summary>
        private void HandleIncomingMediaCancel(string fromUserId, JsonElement root)
        {
            var inviteId = TryGetString(root, "inviteId");
            // When the message carries no usable mode, the mode is guessed from current state. For
            // example, a cancel without "mode" during an active video call is described as
            // VideoAndVoice, and otherwise as Voice.
            var mode = ParseMediaInviteMode(TryGetString(root, "mode")) ?? (_isVideoConversationActive ? MediaInviteMode.VideoAndVoice : MediaInviteMode.Voice);
            var reason = TryGetString(root, "reason");
            var detail = TryGetString(root, "message");
            var remoteLabel = ResolveParticipantLabel(fromUserId);

            // A blank inviteId acts as a wildcard that cancels whatever invite is pending; a
            // non-blank one must match case-insensitively. A mismatched id falls through to the
            // later branches.
            if (_pendingOutgoingMediaInvite is not null && (string.IsNullOrWhiteSpace(inviteId) || string.Equals(_pendingOutgoingMediaInvite.InviteId, inviteId, StringComparison.OrdinalIgnoreCase)))
            {
                _pendingOutgoingMediaInvite = null;
                _footerStatusText = null;
                RefreshConversationFooter();
                RefreshMediaStateUi();
                AddErrorTranscriptLine($"{remoteLabel} canceled the pending {DescribeMediaConversation(mode)} invitation.");
                return;
            }

            // Unlike the outgoing branch, this one leaves the footer and media UI alone and only
            // clears the invite and its timeout.
            if (_pendingIncomingMediaInvite is not null && (string.IsNullOrWhiteSpace(inviteId) || string.Equals(_pendingIncomingMediaInvite.InviteId, inviteId, StringComparison.OrdinalIgnoreCase)))
            {
                _pendingIncomingMediaInvite = null;
                CancelPendingIncomingMediaInviteTimeout();
                AddErrorTranscriptLine($"{remoteLabel} canceled the pending {DescribeMediaConversation(mode)} invitation.");
                return;
            }

            // A drop report is ignored when no call is active. Otherwise the peer's "message" text
            // is passed on to the unexpected-end handling.
            if (string.Equals(reason, "dropped", StringComparison.OrdinalIgnoreCase))
            {
                if (_isVoiceConversationActive || _isVideoConversationActive)
                {
                    EndUnexpectedRemoteMediaSession(mode, remoteLabel, detail);
                }

                return;
            }

            // Only video is turned off; the voice flag stays set, so the call continues as
            // voice-only.
            if (string.Equals(reason, "camera-stopped", StringComparison.OrdinalIgnoreCase))
            {
                _isVideoConversationActive = false;
                RefreshMediaStateUi();
                AddErrorTranscriptLine($"The video conversation with {remoteLabel} has ended.");
                return;
            }

            // Any other reason, including a missing one, ends both voice and video together.
            if (_isVoiceConversationActive || _isVideoConversationActive)
            {
                _isVoiceConversationActive = false;
                _isVideoConversationActive = false;
                _footerStatusText = null;
                RefreshConversationFooter();
                RefreshMediaStateUi();
                AddErrorTranscriptLine($"The {DescribeMediaConversation(mode)} conversation with {remoteLabel} has ended.");
            }
        }
        /// <summary>
        /// Sets up a freshly accepted call. Voice is always marked active, while video is marked
        /// active only for VideoAndVoice. For a voice-only call the videoSettings argument is
        /// ignored and LegacyJpeg is used, so no VP8 codec session is created.
        /// </summary>
        private void ApplyAcceptedMediaState(MediaInviteMode mode, string remoteLabel, MochaMediaAudioSettings audioSettings, MochaMediaVideoSettings videoSettings)
        {
            ReplaceActiveVoiceCodecSession(audioSettings);
            _activeMediaVideoSettings = mode == MediaInviteMode.VideoAndVoice
                ? videoSettings
                : MochaMediaVideoSettings.LegacyJpeg;
            ReplaceActiveVideoCodecSession(_activeMediaVideoSettings);
            // Resetting the audio jitter buffer and the key-frame request time lets the new
            // session start without packet or request state carried over from an earlier one.
            _incomingAudioJitterBuffer.Reset();
            _lastIncomingVp8KeyFrameRequestUtc = DateTime.MinValue;
            _isVoiceConversationActive = true;
            if (mode == MediaInviteMode.VideoAndVoice)
            {
                _isVideoConversationActive = true;
            }

            // The footer says "Connecting" until media is actually seen;
            // MarkMediaTransportConnected is called from the audio and video paths once data
            // flows.
            _footerStatusText = $"Connecting with {remoteLabel}'s computer...";
            RefreshConversationFooter();
            RefreshMediaStateUi();
        }

        /// <summary>
        /// The new codec session is created and stored before the previous one is disposed, so the
        /// field is never left pointing at a disposed session. Readers that copied the old
        /// reference, as HandleIncomingMediaAudioBytes does, may still hold it briefly.
        /// </summary>
        private void ReplaceActiveVoiceCodecSession(MochaMediaAudioSettings audioSettings)
        {
            var previousSession = _activeVoiceCodecSession;
            _activeVoiceCodecSession = audioSettings.CreateCodecSession();
            _activeMediaAudioSettings = audioSettings;
            _opusNoiseReduction.Reset();
            previousSession?.Dispose();
        }

        /// <summary>
        /// A VP8 session exists only for the Vp8 codec kind; the JPEG path keeps this field null
        /// and decodes each frame as an image. Both the send interval and the render timer use a 33
        /// ms floor, so a FrameIntervalMs of 20 becomes 33 ms while 66 stays 66 ms.
        /// </summary>
        private void ReplaceActiveVideoCodecSession(MochaMediaVideoSettings videoSettings)
        {
            var previousSession = _activeVp8VideoCodecSession;
            _activeVp8VideoCodecSession = videoSettings.CodecKind == MochaVideoCodecKind.Vp8
                ? new MochaVp8VideoCodecSession(videoSettings)
                : null;
            _videoFrameSendInterval = TimeSpan.FromMilliseconds(Math.Max(videoSettings.FrameIntervalMs, 33));
            // Forcing a key frame and clearing its timestamp makes the first outgoing frame under
            // the new settings decodable on its own.
            _forceNextOutgoingVideoKeyFrame = true;
            _lastOutgoingVideoKeyFrameUtc = DateTime.MinValue;
            _remoteVideoRenderTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(videoSettings.FrameIntervalMs, 33));
            // Frames decoded under the old settings are discarded. The dispatch flag is then
            // cleared so that the next enqueued frame can schedule a fresh drain.
            while (_incomingRemoteVideoUiQueue.TryDequeue(out _))
            {
            }
            Interlocked.Exchange(ref _incomingRemoteVideoUiDispatchQueued, 0);
            _pendingRemoteVideoFrames.Clear();
            _incomingVideoJitterBuffer.Reset();
            // Diagnostic counters and error texts restart at zero for each codec change.
            _outgoingVideoFrameCount = 0;
            _incomingVideoFrameCount = 0;
            _renderedVideoFrameCount = 0;
            _droppedRemoteVideoFrameCount = 0;
            _incomingVp8DecodeFailureCount = 0;
            _lastIncomingVp8DecodeError = null;
            _lastOutgoingVideoSendError = null;
            _lastMediaDiagnosticRefreshUtc = DateTime.MinValue;
            previousSession?.Dispose();
        }

        /// <summary>
        /// Opus is offered only when its runtime loaded locally; otherwise the local preference
        /// falls back to PCM.
        /// </summary>
        private static MochaMediaAudioSettings GetPreferredOutgoingMediaAudioSettings()
        {
            return OpusVoiceCodecSession.IsRuntimeAvailable
                ? MochaMediaAudioSettings.PreferredOpus
                : MochaMediaAudioSettings.ModernPcm;
        }

        /// <summary>
        /// The list is in preference order, and "pcm16" is always present as a fallback the peer
        /// can accept.
        /// </summary>
        private static string[] GetSupportedOutgoingAudioCodecs()
        {
            return OpusVoiceCodecSession.IsRuntimeAvailable
                ? new[] { "opus", "pcm16" }
                : new[] { "pcm16" };
        }

        /// <summary>
        /// Builds the video settings for answering a peer's invite. The preferred codec is folded
        /// into the advertised list, and VP8 is chosen only when the peer lists it and the local
        /// VP8 runtime is available; anything else gives JPEG frames.
        /// </summary>
        private static MochaMediaVideoSettings ResolveIncomingMediaVideoSettings(JsonElement root)
        {
            var preferredCodec = NormalizeVideoCodecName(TryGetString(root, "preferredVideoCodec"));
            var supportedCodecs = TryGetStringArray(root, "videoCodecs")
                .Select(NormalizeVideoCodecName)
                .Where(codec => !string.IsNullOrWhiteSpace(codec))
                .ToList();
            // The preferred codec is added at the front only when it is missing. Order does not
            // affect the choice, because the VP8 test below uses Any.
            if (!string.IsNullOrWhiteSpace(preferredCodec) && !supportedCodecs.Contains(preferredCodec, StringComparer.OrdinalIgnoreCase))
            {
                supportedCodecs.Insert(0, preferredCodec);
            }

            var vp8Supported = supportedCodecs.Any(codec => string.Equals(codec, "vp8", StringComparison.OrdinalIgnoreCase))
                && MochaVideoCodecSupport.IsVp8RuntimeAvailable;
            var defaults = vp8Supported
                ? MochaMediaVideoSettings.PreferredVp8
                : MochaMediaVideoSettings.LegacyJpeg;
            // Math.Max means peer values can only raise the defaults, never lower them. For
            // example, if the default width were 640, a peer width of 320 would give 640 and a
            // width of 1280 would give 1280. Each of the three values is clamped the same way.
            var frameWidth = Math.Max(TryGetInt32(root, "videoFrameWidth"), defaults.FrameWidth);
            var frameHeight = Math.Max(TryGetInt32(root, "videoFrameHeight"), defaults.FrameHeight);
            var frameIntervalMs = Math.Max(TryGetInt32(root, "videoFrameIntervalMs"), defaults.FrameIntervalMs);

            return vp8Supported
                ? new MochaMediaVideoSettings(MochaVideoCodecKind.Vp8, frameWidth, frameHeight, frameIntervalMs, VideoFrameJpegQuality)
                : new MochaMediaVideoSettings(MochaVideoCodecKind.JpegFrame, frameWidth, frameHeight, frameIntervalMs, MochaMediaVideoSettings.LegacyJpeg.JpegQuality);
        }

        /// <summary>
        /// Used on the inviting side after the peer answers. Only the single "acceptedVideoCodec"
        /// field counts, and VP8 also requires the local runtime. Any other value, including none,
        /// selects JPEG frames.
        /// </summary>
        private static MochaMediaVideoSettings ResolveAcceptedOutgoingMediaVideoSettings(JsonElement root)
        {
            var acceptedCodec = NormalizeVideoCodecName(TryGetString(root, "acceptedVideoCodec"));
            var acceptedVp8 = string.Equals(acceptedCodec, "vp8", StringComparison.OrdinalIgnoreCase)
                              && MochaVideoCodecSupport.IsVp8RuntimeAvailable;
            var defaults = acceptedVp8
                ? MochaMediaVideoSettings.PreferredVp8
                : MochaMediaVideoSettings.LegacyJpeg;
            // Same upward-only clamping against the chosen defaults as in
            // ResolveIncomingMediaVideoSettings.
            var frameWidth = Math.Max(TryGetInt32(root, "videoFrameWidth"), defaults.FrameWidth);
            var frameHeight = Math.Max(TryGetInt32(root, "videoFrameHeight"), defaults.FrameHeight);
            var frameIntervalMs = Math.Max(TryGetInt32(root, "videoFrameIntervalMs"), defaults.FrameIntervalMs);

            return acceptedVp8
                ? new MochaMediaVideoSettings(MochaVideoCodecKind.Vp8, frameWidth, frameHeight, frameIntervalMs, VideoFrameJpegQuality)
                : new MochaMediaVideoSettings(MochaVideoCodecKind.JpegFrame, frameWidth, frameHeight, frameIntervalMs, MochaMediaVideoSettings.LegacyJpeg.JpegQuality);
        }

        /// <summary>
        /// Builds the audio settings for answering a peer's invite. An empty codec list yields
        /// LegacyPcm. Opus wins over pcm16 when both are listed and the Opus runtime is available.
        /// </summary>
        private static MochaMediaAudioSettings ResolveIncomingMediaAudioSettings(JsonElement root)
        {
            var preferredCodec = NormalizeAudioCodecName(TryGetString(root, "preferredAudioCodec"));
            var supportedCodecs = TryGetStringArray(root, "audioCodecs")
                .Select(NormalizeAudioCodecName)
                .Where(codec => !string.IsNullOrWhiteSpace(codec))
                .ToList();
            if (!string.IsNullOrWhiteSpace(preferredCodec) && !supportedCodecs.Contains(preferredCodec, StringComparer.OrdinalIgnoreCase))
            {
                supportedCodecs.Insert(0, preferredCodec);
            }

            if (supportedCodecs.Count == 0)
            {
                return MochaMediaAudioSettings.LegacyPcm;
            }

            // Frame duration has a 20 ms floor. Channels are clamped to the range 1..1, so the
            // result is always mono: a peer value of 2, or 0, becomes 1. A negative sample rate
            // becomes 0.
            var frameDurationMs = Math.Max(TryGetInt32(root, "audioFrameDurationMs"), 20);
            var channels = (ushort)Math.Clamp(TryGetInt32(root, "audioChannels"), 1, 1);
            var sampleRate = (uint)Math.Max(TryGetInt32(root, "audioSampleRate"), 0);
            if (supportedCodecs.Any(codec => string.Equals(codec, "opus", StringComparison.OrdinalIgnoreCase))
                && OpusVoiceCodecSession.IsRuntimeAvailable)
            {
                // The peer's sample rate is kept only if Opus supports it; otherwise the
                // PreferredOpus rate is used.
                return new MochaMediaAudioSettings(
                    MochaVoiceCodecKind.Opus,
                    OpusNativeMethods.IsSupportedSampleRate(sampleRate) ? sampleRate : MochaMediaAudioSettings.PreferredOpus.SampleRate,
                    channels,
                    frameDurationMs);
            }

            // For pcm16, any positive rate is taken as is, and 0 falls back to the LegacyPcm rate.
            if (supportedCodecs.Any(codec => string.Equals(codec, "pcm16", StringComparison.OrdinalIgnoreCase)))
            {
                return new MochaMediaAudioSettings(
                    MochaVoiceCodecKind.Pcm16,
                    sampleRate > 0 ? sampleRate : MochaMediaAudioSettings.LegacyPcm.SampleRate,
                    channels,
                    frameDurationMs);
            }

            // Reached when codecs are listed but none is usable here. For example, only "opus"
            // advertised while the Opus runtime is missing still yields LegacyPcm.
            return MochaMediaAudioSettings.LegacyPcm;
        }

        /// <summary>
        /// Mirrors ResolveIncomingMediaAudioSettings for the inviting side, but switches on the one
        /// accepted codec. The switch matches lowercase literals and relies on
        /// NormalizeAudioCodecName. "opus" without a local runtime, an unknown name or null all
        /// fall to LegacyPcm.
        /// </summary>
        private static MochaMediaAudioSettings ResolveAcceptedOutgoingMediaAudioSettings(JsonElement root)
        {
            var acceptedCodec = NormalizeAudioCodecName(TryGetString(root, "acceptedAudioCodec"));
            var frameDurationMs = Math.Max(TryGetInt32(root, "audioFrameDurationMs"), 20);
            var channels = (ushort)Math.Clamp(TryGetInt32(root, "audioChannels"), 1, 1);
            var sampleRate = (uint)Math.Max(TryGetInt32(root, "audioSampleRate"), 0);
            return acceptedCodec switch
            {
                "opus" when OpusVoiceCodecSession.IsRuntimeAvailable => new MochaMediaAudioSettings(
                    MochaVoiceCodecKind.Opus,
                    OpusNativeMethods.IsSupportedSampleRate(sampleRate) ? sampleRate : MochaMediaAudioSettings.PreferredOpus.SampleRate,
                    channels,
                    frameDurationMs),
                "pcm16" => new MochaMediaAudioSettings(
                    MochaVoiceCodecKind.Pcm16,
                    sampleRate > 0 ? sampleRate : MochaMediaAudioSettings.LegacyPcm.SampleRate,
                    channels,
                    frameDurationMs),
                _ => MochaMediaAudioSettings.LegacyPcm,
            };
        }

        /// <summary>
        /// Trims and lowercases so that " OPUS " compares equal to "opus"; null stays null and
        /// later counts as no codec.
        /// </summary>
        private static string NormalizeAudioCodecName(string codecName)
        {
            return codecName?.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Same normalization as the audio names, so " VP8" matches "vp8".
        /// </summary>
        private static string NormalizeVideoCodecName(string codecName)
        {
            return codecName?.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Tries to restore the relay links of an active call. Re-entry is refused while a
        /// reconnect runs. Only links that are not ready are reset. Up to three connection attempts
        /// are made, with a delay before the second and third. Success restores the connected UI;
        /// cancellation returns quietly; exhausting all attempts ends the call through
        /// HandleUnexpectedLocalMediaFailureAsync.
        /// </summary>
        private async Task AttemptMediaRelayReconnectAsync()
        {
            if (_isMediaReconnecting || !HasActiveMediaConversation)
            {
                return;
            }

            // This clears _isMediaReconnecting and drops any older token source, so it must run
            // before the flag is set true on the next line.
            CancelMediaRelayReconnect();
            _isMediaReconnecting = true;
            // A link that is still ready keeps its connection objects; only a link that is wanted
            // but not ready has its transport and state fields cleared for a fresh connect.
            if (WantsAudioMediaRelay && !_audioMediaConnectionReady)
            {
                _audioMediaConnectionFailed = false;
                _audioMediaConnectionConnecting = false;
                _audioMediaSb = null;
                _audioMediaUdp = null;
                _audioMediaTransportKind = null;
            }

            if (WantsVideoMediaRelay && !_videoMediaConnectionReady)
            {
                _videoMediaConnectionFailed = false;
                _videoMediaConnectionConnecting = false;
                _videoMediaSb = null;
                _videoMediaUdp = null;
                _videoMediaTransportKind = null;
            }

            _forceNextOutgoingVideoKeyFrame = true;
            _footerStatusText = $"Reconnecting with {ResolveConversationPeerLabel()}'s computer...";
            SetCameraPlaceholderText(ReconnectingVideoPlaceholderText);
            ClearRemoteVideoFrame();
            RefreshConversationFooter();
            RefreshMediaStateUi();

            var reconnectCts = new CancellationTokenSource();
            _mediaReconnectCts = reconnectCts;
            try
            {
                for (var attempt = 1; attempt <= 3; attempt++)
                {
                    // Checked before every attempt so that a hang-up or CancelMediaRelayReconnect
                    // stops the loop.
                    if (reconnectCts.IsCancellationRequested || !HasActiveMediaConversation)
                    {
                        return;
                    }

                    if (attempt > 1)
                    {
                        // With three attempts there are at most two delays. A cancel during the
                        // delay throws OperationCanceledException, which the catch below turns
                        // into a silent return.
                        await Task.Delay(MediaRelayReconnectDelay, reconnectCts.Token);
                    }

                    // The failed flags are lowered again before each attempt, so every attempt
                    // starts with them down.
                    if (WantsAudioMediaRelay && !_audioMediaConnectionReady)
                    {
                        _audioMediaConnectionFailed = false;
                    }

                    if (WantsVideoMediaRelay && !_videoMediaConnectionReady)
                    {
                        _videoMediaConnectionFailed = false;
                    }

                    if (await EnsureMediaRelayConnectedAsync(false))
                    {
                        // Re-checked after the await, because the call may have ended or been
                        // cancelled while the connect was in progress.
                        if (reconnectCts.IsCancellationRequested || !HasActiveMediaConversation)
                        {
                            return;
                        }

                        _isMediaReconnecting = false;
                        _mediaReconnectCts = null;
                        reconnectCts.Dispose();
                        // Nulling the local value means the finally block below finds nothing left
                        // to dispose.
                        reconnectCts = null;
                        SetCameraPlaceholderText(DefaultVideoPlaceholderText);
                        _footerStatusText = $"Connected to {ResolveConversationPeerLabel()}.";
                        RefreshConversationFooter();
                        UpdateRemoteVideoSurfaceVisibility();
                        return;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            finally
            {
                // The field is cleared only if it still holds this loop's source; a field that
                // points elsewhere is left alone.
                if (ReferenceEquals(_mediaReconnectCts, reconnectCts))
                {
                    _mediaReconnectCts = null;
                }

                reconnectCts?.Dispose();
            }

            // Reached only when all three attempts failed without cancellation, since every other
            // path returns from inside the try.
            _isMediaReconnecting = false;
            if (!HasActiveMediaConversation)
            {
                return;
            }

            await HandleUnexpectedLocalMediaFailureAsync("Mocha Messenger lost the media relay connection. The call could not be reconnected and was ended.");
        }

        /// <summary>
        /// Detaches the current token source before cancelling it, so the running reconnect loop
        /// sees a different reference in its finally. Exceptions from Cancel are ignored and the
        /// source is always disposed. The loop's own finally may dispose it again, and
        /// CancellationTokenSource tolerates a repeated Dispose.
        /// </summary>
        private void CancelMediaRelayReconnect()
        {
            _isMediaReconnecting = false;
            var reconnectCts = _mediaReconnectCts;
            _mediaReconnectCts = null;
            if (reconnectCts is null)
            {
                return;
            }

            try
            {
                reconnectCts.Cancel();
            }
            catch
            {
            }
            finally
            {
                reconnectCts.Dispose();
            }
        }

        /// <summary>
        /// JSON path for audio: the base64 "data" field is decoded, and blank or invalid input is
        /// dropped silently. No sequence number is passed, so these chunks skip the jitter buffer.
        /// </summary>
        private void HandleIncomingMediaAudio(JsonElement root)
        {
            var audioChunk = TryGetString(root, "data");
            if (string.IsNullOrWhiteSpace(audioChunk))
            {
                return;
            }

            byte[] encodedAudio;
            try
            {
                encodedAudio = Convert.FromBase64String(audioChunk);
            }
            catch
            {
                return;
            }

            HandleIncomingMediaAudioBytes(encodedAudio);
        }

        /// <summary>
        /// JSON path for video, handled like audio; frames arrive with isUdp false and no sequence
        /// number, so they skip the video jitter buffer.
        /// </summary>
        private void HandleIncomingMediaVideoFrame(JsonElement root)
        {
            var frameData = TryGetString(root, "data");
            if (string.IsNullOrWhiteSpace(frameData))
            {
                return;
            }

            byte[] encodedFrame;
            try
            {
                encodedFrame = Convert.FromBase64String(frameData);
            }
            catch
            {
                return;
            }

            HandleIncomingMediaVideoFrameBytes(encodedFrame);
        }

        private void HandleIncomingMediaAudioBytes(byte[] audioBytes, int? udpSequenceNumber = null)
        {
            if (audioBytes.Length == 0)
            {
                return;
            }

            // The session is copied once so that a concurrent ReplaceActiveVoiceCodecSession
            // cannot switch codecs partway through decoding this batch.
            var voiceCodecSession = _activeVoiceCodecSession;
            if (voiceCodecSession is null)
            {
                return;
            }

            // UDP packets go through the jitter buffer, which may release zero, one or several
            // packets. Non-UDP data is wrapped as a single packet with no missing predecessors.
            var packetsToDecode = udpSequenceNumber.HasValue
                ? _incomingAudioJitterBuffer.Enqueue(udpSequenceNumber.Value, audioBytes)
                : new[] { new MochaBufferedAudioPacket(audioBytes, 0) };
            // The buffer is holding the packet for later; only diagnostics are refreshed.
            if (packetsToDecode.Count == 0)
            {
                QueueMediaDiagnosticRefresh();
                return;
            }

            List<byte[]> pcmChunks;
            try
            {
                pcmChunks = new List<byte[]>(packetsToDecode.Count);
                foreach (var packet in packetsToDecode)
                {
                    // Each gap reported by the jitter buffer is filled with a missing-frame decode
                    // before the real payload. For example, a MissingPacketCount of 2 yields two
                    // filler chunks and then the payload, up to three chunks in order.
                    for (var missingIndex = 0; missingIndex < packet.MissingPacketCount; missingIndex++)
                    {
                        var missingPcm = voiceCodecSession.DecodeMissingAudioFrame();
                        if (missingPcm.Length > 0)
                        {
                            pcmChunks.Add(missingPcm);
                        }
                    }

                    var pcmChunk = voiceCodecSession.DecodeAudioFrame(packet.Payload);
                    if (pcmChunk.Length > 0)
                    {
                        pcmChunks.Add(pcmChunk);
                    }
                }
            }
            catch
            {
                return;
            }

            if (pcmChunks.Count == 0)
            {
                return;
            }

            // The meter level comes only from the last chunk. It is computed before the active
            // check, but it is used only when voice is active.
            var speakerLevel = CalculatePcmLevel(pcmChunks[^1]);
            if (!_isVoiceConversationActive)
            {
                return;
            }

            // The speaker is started lazily on the first playable audio. If it cannot be made
            // ready, the decoded audio is discarded.
            if (!_conversationSpeakerPlayer.IsStarted && !EnsureSpeakerPlaybackReady())
            {
                return;
            }

            foreach (var pcmChunk in pcmChunks)
            {
                _conversationSpeakerPlayer.PlayPcmChunk(pcmChunk);
            }

            RecordSpeakerMeterLevel(speakerLevel);
            MarkMediaTransportConnected();
            QueueMediaDiagnosticRefresh();
        }

        /// <summary>
        /// Decodes one received video frame and passes it toward the UI. The received counter rises
        /// before decoding, so it includes frames that later fail. For VP8, a null result or an
        /// exception counts as a decode failure; over UDP that may trigger a key-frame request, and
        /// the diagnostic footer refresh is posted to the dispatcher.
        /// </summary>
        private void HandleIncomingMediaVideoFrameBytes(byte[] frameBytes, bool isUdp = false, int? udpSequenceNumber = null, int? udpPresentationTimestampMs = null, bool isKeyFrame = false)
        {
            if (frameBytes.Length == 0)
            {
                return;
            }

            _incomingVideoFrameCount++;
            QueueMediaDiagnosticRefresh();

            ImageSource imageSource;
            if (_activeMediaVideoSettings.CodecKind == MochaVideoCodecKind.Vp8)
            {
                try
                {
                    var decodedFrame = _activeVp8VideoCodecSession?.DecodeFrame(frameBytes);
                    if (decodedFrame is null)
                    {
                        _incomingVp8DecodeFailureCount++;
                        _lastIncomingVp8DecodeError = "The VP8 video frame could not be decoded yet.";
                        if (isUdp)
                        {
                            RequestIncomingVp8KeyFrameIfNeeded();
                        }
                        Dispatcher.BeginInvoke(new Action(RefreshConversationDiagnosticFooter));
                        return;
                    }

                    imageSource = decodedFrame is not null ? CreateBitmapSource(decodedFrame) : null;
                }
                catch (Exception ex)
                {
                    _incomingVp8DecodeFailureCount++;
                    _lastIncomingVp8DecodeError = ex.Message;
                    if (isUdp)
                    {
                        RequestIncomingVp8KeyFrameIfNeeded();
                    }
                    Dispatcher.BeginInvoke(new Action(RefreshConversationDiagnosticFooter));
                    return;
                }
            }
            else
            {
                // Non-VP8 settings treat the bytes as a complete encoded image.
                imageSource = CreateBitmapImage(frameBytes);
            }

            // A frame that produced no image is dropped without counting as a VP8 failure.
            if (imageSource is null)
            {
                return;
            }

            EnqueueIncomingRemoteVideoFrameForUi(new PendingIncomingRemoteVideoFrame(
                imageSource,
                isUdp,
                udpSequenceNumber,
                udpPresentationTimestampMs,
                isKeyFrame));
        }

        /// <summary>
        /// Any thread may call this. Exchange sets the flag and returns its previous value, so only
        /// the caller that finds it at 0 schedules a drain; frames added while a drain is pending
        /// are picked up by that drain.
        /// </summary>
        private void EnqueueIncomingRemoteVideoFrameForUi(PendingIncomingRemoteVideoFrame frame)
        {
            _incomingRemoteVideoUiQueue.Enqueue(frame);
            if (Interlocked.Exchange(ref _incomingRemoteVideoUiDispatchQueued, 1) == 1)
            {
                return;
            }

            // Background priority lets input and layout work run ahead of frame delivery.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(DrainIncomingRemoteVideoFramesOnUiThread));
        }

        /// <summary>
        /// Runs on the UI thread and moves every queued frame into the render pipeline. Frames that
        /// arrive while video is inactive are discarded. Each delivered frame counts as proof that
        /// decoding works again, so the VP8 failure count, error text and key-frame request time
        /// are reset.
        /// </summary>
        private void DrainIncomingRemoteVideoFramesOnUiThread()
        {
            try
            {
                while (_incomingRemoteVideoUiQueue.TryDequeue(out var frame))
                {
                    if (!_isVideoConversationActive)
                    {
                        continue;
                    }

                    _remoteVideoVisible = true;
                    _lastRemoteVideoFrameUtc = DateTime.UtcNow;
                    _incomingVp8DecodeFailureCount = 0;
                    _lastIncomingVp8DecodeError = null;
                    _lastIncomingVp8KeyFrameRequestUtc = DateTime.MinValue;
                    QueueRemoteVideoFrameForRender(
                        frame.Frame,
                        frame.IsUdp,
                        frame.UdpSequenceNumber,
                        frame.UdpPresentationTimestampMs,
                        frame.IsKeyFrame);
                }
            }
            finally
            {
                // The flag is cleared first and the queue checked afterwards. A producer that
                // enqueued after the loop ended but still saw the flag at 1 would otherwise leave
                // its frame stranded. The second Exchange re-arms a drain only if no producer has
                // already done so.
                Interlocked.Exchange(ref _incomingRemoteVideoUiDispatchQueued, 0);
                if (!_incomingRemoteVideoUiQueue.IsEmpty
                    && Interlocked.Exchange(ref _incomingRemoteVideoUiDispatchQueued, 1) == 0)
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(DrainIncomingRemoteVideoFramesOnUiThread));
                }
            }
        }

        /// <summary>
        /// Sequenced UDP frames go through the video jitter buffer, which may release zero or more
        /// frames. When no presentation timestamp is supplied, Environment.TickCount is used. All
        /// other frames go straight to the render queue.
        /// </summary>
        private void QueueRemoteVideoFrameForRender(ImageSource imageSource, bool isUdp = false, int? udpSequenceNumber = null, int? udpPresentationTimestampMs = null, bool isKeyFrame = false)
        {
            if (isUdp && udpSequenceNumber.HasValue)
            {
                var frames = _incomingVideoJitterBuffer.Enqueue(
                    udpSequenceNumber.Value,
                    udpPresentationTimestampMs ?? Environment.TickCount,
                    isKeyFrame,
                    imageSource);
                if (frames.Count == 0)
                {
                    QueueMediaDiagnosticRefresh();
                    return;
                }

                foreach (var frame in frames)
                {
                    EnqueueRemoteVideoFrameForRender(frame.Frame);
                }

                return;
            }

            EnqueueRemoteVideoFrameForRender(imageSource);
        }

        /// <summary>
        /// The render queue holds at most three frames, and the oldest are dropped and counted. For
        /// example, with three pending, a new frame evicts the oldest, leaving the three newest.
        /// The render timer starts on demand with the same 33 ms floor.
        /// </summary>
        private void EnqueueRemoteVideoFrameForRender(ImageSource imageSource)
        {
            while (_pendingRemoteVideoFrames.Count >= 3)
            {
                _pendingRemoteVideoFrames.Dequeue();
                _droppedRemoteVideoFrameCount++;
            }

            _pendingRemoteVideoFrames.Enqueue(imageSource);
            if (!_remoteVideoRenderTimer.IsEnabled)
            {
                _remoteVideoRenderTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(_activeMediaVideoSettings.FrameIntervalMs, 33));
                _remoteVideoRenderTimer.Start();
            }

            // The very first frame of a session is shown at once instead of waiting for a timer
            // tick.
            if (_renderedVideoFrameCount == 0)
            {
                RenderPendingRemoteVideoFrame();
                return;
            }

            QueueMediaDiagnosticRefresh();
        }

        /// <summary>
        /// The timer stops itself once video is no longer active; EnqueueRemoteVideoFrameForRender
        /// restarts it when frames arrive again.
        /// </summary>
        private void RemoteVideoRenderTimer_Tick(object sender, EventArgs e)
        {
            if (!_isVideoConversationActive)
            {
                _remoteVideoRenderTimer.Stop();
                return;
            }

            RenderPendingRemoteVideoFrame();
        }

        /// <summary>
        /// Shows one queued frame per call, which means one per timer tick after the first frame.
        /// The surface visibility is updated only for the first frame or when the image is hidden
        /// or the placeholder is showing, so that layout work is not repeated for every frame.
        /// </summary>
        private void RenderPendingRemoteVideoFrame()
        {
            if (!_isVideoConversationActive || _pendingRemoteVideoFrames.Count == 0)
            {
                return;
            }

            var frame = _pendingRemoteVideoFrames.Dequeue();
            var shouldUpdateSurfaceVisibility = _renderedVideoFrameCount == 0
                                                || ConversationRemoteVideoImage.Visibility != Visibility.Visible
                                                || ConversationCameraPlaceholderPanel.Visibility == Visibility.Visible;
            ConversationRemoteVideoImage.Source = frame;
            UpdateRemotePictureInPictureFrame(frame);
            _renderedVideoFrameCount++;
            if (shouldUpdateSurfaceVisibility)
            {
                UpdateRemoteVideoSurfaceVisibility();
            }
            MarkMediaTransportConnected();
            QueueMediaDiagnosticRefresh();
        }

        /// <summary>
        /// Asks the sender for a fresh VP8 key frame only after at least three decode failures, and
        /// only over a ready UDP video link. Requests are throttled by
        /// IncomingVp8KeyFrameRequestInterval, and MinValue means no request has been made yet. For
        /// example, failures one and two do nothing, the third sends a request, and later failures
        /// inside the interval do nothing.
        /// </summary>
        private void RequestIncomingVp8KeyFrameIfNeeded()
        {
            if (_incomingVp8DecodeFailureCount < 3 || _videoMediaUdp is null || !_videoMediaConnectionReady)
            {
                return;
            }

            var now = DateTime.UtcNow;
            if (_lastIncomingVp8KeyFrameRequestUtc != DateTime.MinValue
                && now - _lastIncomingVp8KeyFrameRequestUtc < IncomingVp8KeyFrameRequestInterval)
            {
                return;
            }

            _lastIncomingVp8KeyFrameRequestUtc = now;
            ObserveBackgroundTask(_videoMediaUdp.RequestVideoKeyFrameAsync(), "request a fresh VP8 video frame");
        }

        /// <summary>
        /// Tears down all media state for the conversation. A call from another thread is
        /// marshalled with Invoke, which blocks the caller until the reset finishes on the UI
        /// thread.
        /// </summary>
        private void ResetMediaConversation()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(ResetMediaConversation);
                return;
            }

            _pendingOutgoingMediaInvite = null;
            _pendingIncomingMediaInvite = null;
            CancelPendingIncomingMediaInviteTimeout();
            _isVoiceConversationActive = false;
            _isVideoConversationActive = false;
            _footerStatusText = null;
            _activeMicrophoneDeviceId = -1;
            _activeSpeakerDeviceId = -1;
            StopVideoFrameSendLoop();
            _remoteVideoStatusTimer.Stop();
            _remoteVideoRenderTimer.Stop();
            _videoFrameSendInProgress = false;
            _consecutiveVideoCaptureFailures = 0;
            _videoConversationStartedUtc = DateTime.MinValue;
            _lastRemoteVideoFrameUtc = DateTime.MinValue;
            // Queued UI frames are dropped and the dispatch flag cleared, the same as in
            // ReplaceActiveVideoCodecSession.
            while (_incomingRemoteVideoUiQueue.TryDequeue(out _))
            {
            }
            Interlocked.Exchange(ref _incomingRemoteVideoUiDispatchQueued, 0);
            _pendingRemoteVideoFrames.Clear();
            SetCameraPlaceholderText(DefaultVideoPlaceholderText);
            _conversationMicrophoneMonitor.Stop();
            _conversationSpeakerPlayer.Stop();
            // Codec sessions are disposed and the settings return to the legacy defaults, so a
            // later call renegotiates from scratch.
            _activeVoiceCodecSession?.Dispose();
            _activeVoiceCodecSession = null;
            _activeVp8VideoCodecSession?.Dispose();
            _activeVp8VideoCodecSession = null;
            _activeMediaAudioSettings = MochaMediaAudioSettings.LegacyPcm;
            _activeMediaVideoSettings = MochaMediaVideoSettings.LegacyJpeg;
            _opusNoiseReduction.Reset();
            _incomingAudioJitterBuffer.Reset();
            _incomingVideoJitterBuffer.Reset();
            _lastOutgoingVideoKeyFrameUtc = DateTime.MinValue;
            _lastIncomingVp8KeyFrameRequestUtc = DateTime.MinValue;
            _lastMediaDiagnosticRefreshUtc = DateTime.MinValue;
            _lastLocalVideoPreviewUpdateUtc = DateTime.MinValue;
            _outgoingVideoFrameCount = 0;
            _incomingVideoFrameCount = 0;
            _renderedVideoFrameCount = 0;
            _droppedRemoteVideoFrameCount = 0;
            _incomingVp8DecodeFailureCount = 0;
            _lastIncomingVp8DecodeError = null;
            _lastOutgoingVideoSendError = null;
            _lastAudioUdpFailureMessage = null;
            _lastVideoUdpFailureMessage = null;
            // The outgoing audio queue and its pump flag are changed under their shared lock, the
            // same one that guards the other code touching that queue.
            lock (_outgoingAudioQueueSync)
            {
                _outgoingAudioQueue.Clear();
                _outgoingAudioPumpRunning = false;
            }

            ClearAudioMeters();
            ClearRemoteVideoFrame();
            StopLocalCameraPreview();
            RefreshConversationFooter();
            RefreshMediaStateUi();
        }

        /// <summary>
        /// The level is checked before dispatching to skip needless UI work, and checked again
        /// inside the callback because the call may have ended by the time it runs. Only levels
        /// above 0.02 mark the transport as connected.
        /// </summary>
        private void ConversationMicrophoneMonitor_LevelChanged(float level)
        {
            if (!_isVoiceConversationActive)
            {
                return;
            }

            Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateMicrophoneMeterLevel(level);
                if (_isVoiceConversationActive && level > 0.02f)
                {
                    MarkMediaTransportConnected();
                }
            }));
        }

        /// <summary>
        /// Processes a captured microphone chunk before it is sent. With echo cancellation enabled,
        /// one path is used for Pcm16 at 11025 Hz, and for Opus echo cancellation is followed by
        /// noise reduction. Pcm16 at any other rate, or cancellation disabled, sends the raw chunk.
        /// In every case the chunk is scaled by _conversationMicrophoneScale and then queued.
        /// </summary>
        private void ConversationMicrophoneMonitor_AudioChunkCaptured(byte[] audioChunk)
        {
            if (!_isVoiceConversationActive || audioChunk.Length == 0)
            {
                return;
            }

            var useSpeexAec = _enableAcousticEchoCancellation
                              && _activeMediaAudioSettings.CodecKind == MochaVoiceCodecKind.Pcm16
                              && _activeMediaAudioSettings.SampleRate == 11025u;
            var useOpusAec = _enableAcousticEchoCancellation
                             && _activeMediaAudioSettings.CodecKind == MochaVoiceCodecKind.Opus;
            var processedAudioChunk = ScalePcmChunk(
                useSpeexAec
                    ? _conversationSpeakerPlayer.ApplyAcousticEchoCancellation(audioChunk)
                    : useOpusAec
                        ? _opusNoiseReduction.ApplyToPcm16Mono(_conversationSpeakerPlayer.ApplyOpusEchoCancellation(audioChunk))
                    : audioChunk,
                _conversationMicrophoneScale);
            QueueOutgoingAudioChunk(processedAudioChunk);
        }
    }
}
