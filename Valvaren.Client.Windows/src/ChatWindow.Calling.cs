/*
 * Runs the live media side of a chat window's voice and video conversation. Microphone chunks go
 * through a bounded queue to a single async pump that encodes and sends them. A periodic timer
 * paces camera capture, encoding and sending one frame at a time, backing off when the chosen
 * transport has too many pending writes. Audio and video each use the UDP media link first, then
 * the stream media link, and otherwise fall back to the conversation channel with base64 payloads.
 * Device helpers put the preferred microphone or speaker first and try each device until one
 * starts. Failures clear both conversation flags, update the footer, transcript and a dialog, and
 * the video surfaces are kept in step with these flags on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.Http;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Channels;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Valvaren.Protocol;
using System.Threading.Tasks;

namespace Valvaren.Client.Windows;

public partial class ChatWindow
{
    /// <summary>
    /// Raised by the microphone monitor, which may not be on the UI thread, so the work is posted
    /// to the dispatcher; the active check inside the callback ignores failures that arrive after
    /// the conversation has already ended.
    /// </summary>
    private void ConversationMicrophoneMonitor_CaptureFailed(string message)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (!_isVoiceConversationActive)
            {
                return;
            }

            // Stopping the monitor and setting the device id to -1 makes the next
            // EnsureMicrophoneCaptureReady call restart capture instead of treating the old device
            // as still running.
            _conversationMicrophoneMonitor.Stop();
            _activeMicrophoneDeviceId = -1;
            // Not awaited, because the dispatcher callback cannot await; the teardown reports its
            // outcome through the footer, transcript and dialog.
            _ = HandleUnexpectedLocalMediaFailureAsync(message);
        });
    }

    /// <summary>
    /// Adds a PCM chunk to the outgoing queue and starts the send pump only when none is running,
    /// so at most one pump drains the queue at a time.
    /// </summary>
    private void QueueOutgoingAudioChunk(byte[] pcmChunk)
    {
        lock (_outgoingAudioQueueSync)
        {
            // When the queue is full, the oldest chunk is dropped to keep latency bounded; with a
            // cap of N and N chunks waiting, chunk N+1 pushes out the first one.
            if (_outgoingAudioQueue.Count >= MaxQueuedOutgoingAudioFrames)
            {
                _outgoingAudioQueue.Dequeue();
            }

            _outgoingAudioQueue.Enqueue(pcmChunk);
            // The running flag is read and set under the same lock as the queue, so a pump that is
            // exiting either sees this chunk or has already cleared the flag before this check.
            if (_outgoingAudioPumpRunning)
            {
                return;
            }

            _outgoingAudioPumpRunning = true;
        }

        // Started outside the lock; the pump takes the lock itself for each dequeue.
        ObserveBackgroundTask(ProcessOutgoingAudioQueueAsync(), "send outgoing voice audio");
    }

    /// <summary>
    /// Drains the queue one chunk at a time and awaits each send, so chunks go out in queue order.
    /// </summary>
    private async Task ProcessOutgoingAudioQueueAsync()
    {
        // Tells the finally block whether the flag was already cleared under the lock on the
        // normal exit path.
        var drained = false;
        try
        {
            while (true)
            {
                byte[]? audioChunk;
                lock (_outgoingAudioQueueSync)
                {
                    // Clearing the flag in the same locked section that sees the empty queue means
                    // a chunk queued just after this point starts a fresh pump.
                    if (_outgoingAudioQueue.Count == 0)
                    {
                        _outgoingAudioPumpRunning = false;
                        drained = true;
                        break;
                    }

                    audioChunk = _outgoingAudioQueue.Dequeue();
                }

                // Chunks that arrive after the conversation ends, and empty chunks, are still
                // dequeued but then discarded.
                if (!_isVoiceConversationActive || audioChunk is not { Length: > 0 })
                {
                    continue;
                }

                // Read once into a local, so a swap of the codec session cannot change it between
                // the null check and the encode.
                var sendAudioSession = _activeVoiceCodecSession;
                if (sendAudioSession is null)
                {
                    continue;
                }

                var audioBytes = sendAudioSession.EncodeAudioFrame(audioChunk);
                // An empty encoder result is skipped rather than sent as an empty payload.
                if (audioBytes.Length == 0)
                {
                    continue;
                }

                await SendOutgoingAudioChunkAsync(audioBytes);
            }
        }
        finally
        {
            // An encode or send failure leaves the loop before the queue is drained; the flag is
            // cleared here, as the video pump does, so the next chunk starts a new pump.
            if (!drained)
            {
                lock (_outgoingAudioQueueSync)
                {
                    _outgoingAudioPumpRunning = false;
                }
            }
        }
    }

    /// <summary>
    /// Starts or restarts the timer that paces video capture. A loop already running at the same
    /// interval is left alone; a different interval cancels the old loop and starts a new one.
    /// </summary>
    private void StartVideoFrameSendLoop()
    {
        // The interval has a floor of 33 ms, so a configured 10 ms becomes 33 ms, which caps
        // pacing at about 30 frames per second.
        var configuredInterval = TimeSpan.FromMilliseconds(Math.Max(_activeMediaVideoSettings.FrameIntervalMs, 33));

        var shouldStart = false;
        CancellationTokenSource? previousLoopCts = null;
        lock (_videoSendLoopSync)
        {
            // The desired interval is recorded even when the running loop is kept.
            _videoFrameSendInterval = configuredInterval;
            if (_videoFrameSendLoopCts is not null)
            {
                if (_runningVideoFrameSendInterval == configuredInterval)
                {
                    return;
                }

                // The old token source is detached under the lock but cancelled and disposed after
                // the lock is released.
                previousLoopCts = _videoFrameSendLoopCts;
                _videoFrameSendLoopCts = null;
                _runningVideoFrameSendInterval = null;
            }

            _videoFrameSendLoopCts = new CancellationTokenSource();
            _runningVideoFrameSendInterval = configuredInterval;
            shouldStart = true;
        }

        if (previousLoopCts is not null)
        {
            try
            {
                previousLoopCts.Cancel();
            }
            finally
            {
                previousLoopCts.Dispose();
            }
        }

        if (!shouldStart)
        {
            return;
        }

        // Sends one frame immediately, instead of waiting a full interval for the first tick.
        TryQueueOutgoingVideoFrameSend();

        // The new loop receives its own token source, and its finally block compares that source
        // by reference before clearing the shared fields.
        var loopCts = _videoFrameSendLoopCts;
        ObserveBackgroundTask(
            RunVideoFrameSendLoopAsync(loopCts!, configuredInterval),
            "pace outgoing video");
    }

    /// <summary>
    /// Detaches the current loop's token source under the lock and cancels it afterward; when no
    /// loop is running this does nothing.
    /// </summary>
    private void StopVideoFrameSendLoop()
    {
        CancellationTokenSource? loopCts;
        lock (_videoSendLoopSync)
        {
            loopCts = _videoFrameSendLoopCts;
            _videoFrameSendLoopCts = null;
            _runningVideoFrameSendInterval = null;
        }

        if (loopCts is null)
        {
            return;
        }

        try
        {
            loopCts.Cancel();
        }
        finally
        {
            loopCts.Dispose();
        }
    }

    /// <summary>
    /// Ticks at the given interval and tries to queue one frame send on each tick until the token
    /// is cancelled.
    /// </summary>
    private async Task RunVideoFrameSendLoopAsync(CancellationTokenSource loopCts, TimeSpan interval)
    {
        try
        {
            using var timer = new PeriodicTimer(interval);
            // Once the token is cancelled, WaitForNextTickAsync throws OperationCanceledException,
            // and the empty catch treats that as a normal stop.
            while (!loopCts.IsCancellationRequested && await timer.WaitForNextTickAsync(loopCts.Token))
            {
                TryQueueOutgoingVideoFrameSend();
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            lock (_videoSendLoopSync)
            {
                // Clears the shared fields only if they still belong to this loop; after a restart
                // they point at a newer loop that must keep running.
                if (ReferenceEquals(_videoFrameSendLoopCts, loopCts))
                {
                    _videoFrameSendLoopCts = null;
                    _runningVideoFrameSendInterval = null;
                }
            }
        }
    }

    /// <summary>
    /// Skips a tick if a frame is still in flight or the transport has too many pending writes, so
    /// a slow link drops frames instead of queueing them.
    /// </summary>
    private void TryQueueOutgoingVideoFrameSend()
    {
        if (_videoFrameSendInProgress || !_isVideoConversationActive)
        {
            return;
        }

        // Uses the same transport order as SendOutgoingVideoFrameAsync: the UDP media link, then
        // the stream media link, then the conversation channel.
        var pendingWriteCount = _videoMediaConnectionReady && _videoMediaUdp is not null
            ? _videoMediaUdp.PendingWriteCount
            : _videoMediaConnectionReady && _videoMediaSb is not null
                ? _videoMediaSb.PendingWriteCount
                : _sb.PendingWriteCount;
        // The limit is 6 pending writes on UDP and 10 on the stream link for VP8, 4 and 6 for
        // other codecs, and 1 on the conversation channel. A frame goes out only at or below the
        // limit, so 7 pending writes on UDP with VP8 skips the tick.
        var maxPendingVideoWrites = _videoMediaConnectionReady && _videoMediaUdp is not null
            ? _activeMediaVideoSettings.CodecKind == MochaVideoCodecKind.Vp8 ? 6 : 4
            : _videoMediaConnectionReady && _videoMediaSb is not null
                ? _activeMediaVideoSettings.CodecKind == MochaVideoCodecKind.Vp8 ? 10 : 6
                : 1;
        if (pendingWriteCount > maxPendingVideoWrites)
        {
            return;
        }

        // Set before the task starts so the next tick sees it; the task clears it in its finally
        // block.
        _videoFrameSendInProgress = true;
        // Task.Run moves capture and encoding off the calling thread, which may be the UI thread.
        ObserveBackgroundTask(
            Task.Run(ProcessOutgoingVideoFrameAsync),
            "send outgoing video");
    }

    /// <summary>
    /// Captures one frame, encodes it as VP8 or captures a JPEG, feeds the throttled local preview,
    /// and sends it. Failed captures count toward a camera-loss threshold, and send exceptions are
    /// recorded for diagnostics.
    /// </summary>
    private async Task ProcessOutgoingVideoFrameAsync()
    {
        try
        {
            if (!_isVideoConversationActive)
            {
                return;
            }

            // A disconnected camera resets the failure count and sends nothing; only failed
            // captures from a connected camera count toward the threshold.
            if (!_conversationCameraCapture.IsConnected)
            {
                _consecutiveVideoCaptureFailures = 0;
                return;
            }

            byte[]? encodedFrame;
            var sentVp8KeyFrame = false;
            var videoSettings = _activeMediaVideoSettings;
            if (videoSettings.CodecKind == MochaVideoCodecKind.Vp8)
            {
                var rawFrame = _conversationCameraCapture.CaptureBgraFrame(
                    videoSettings.FrameWidth,
                    videoSettings.FrameHeight);
                if (rawFrame is null)
                {
                    _consecutiveVideoCaptureFailures++;
                    // Twelve failed captures in a row end the conversation as a camera failure;
                    // any frame that is produced resets the count.
                    if (_consecutiveVideoCaptureFailures >= 12)
                    {
                        await HandleCameraTransportFailureAsync();
                    }

                    return;
                }

                // The preview is fed from the raw frame before encoding, throttled by
                // ShouldRefreshLocalVideoPreview.
                if (ShouldRefreshLocalVideoPreview())
                {
                    QueueLocalVideoPreviewUpdate(rawFrame);
                }

                var forceKeyFrame = ShouldForceOutgoingVp8KeyFrame();
                // Kept so the send can mark the frame as a key frame on the UDP link.
                sentVp8KeyFrame = forceKeyFrame;
                encodedFrame = _activeVp8VideoCodecSession?.EncodeFrame(rawFrame, forceKeyFrame);
                // The key frame time advances only when the encoder produced data, so a forced key
                // frame that failed to encode is forced again on the next frame.
                if (forceKeyFrame && encodedFrame is { Length: > 0 })
                {
                    _lastOutgoingVideoKeyFrameUtc = DateTime.UtcNow;
                }
            }
            else
            {
                encodedFrame = _conversationCameraCapture.CaptureJpegFrame(
                    videoSettings.FrameWidth,
                    videoSettings.FrameHeight,
                    videoSettings.JpegQuality);
                if (encodedFrame is { Length: > 0 } && ShouldRefreshLocalVideoPreview())
                {
                    QueueLocalVideoPreviewUpdate(encodedFrame);
                }
            }

            // Covers a failed VP8 encode, a missing VP8 session and a failed JPEG capture; all
            // three count toward the twelve-failure threshold.
            if (encodedFrame is null || encodedFrame.Length == 0)
            {
                _consecutiveVideoCaptureFailures++;
                if (_consecutiveVideoCaptureFailures >= 12)
                {
                    await HandleCameraTransportFailureAsync();
                }

                return;
            }

            _consecutiveVideoCaptureFailures = 0;
            // A pending request for a forced key frame is consumed as soon as any frame is ready
            // to send.
            _forceNextOutgoingVideoKeyFrame = false;

            await SendOutgoingVideoFrameAsync(encodedFrame, sentVp8KeyFrame);

            // The counter and the error text are updated only after the awaited send completes
            // without throwing.
            _outgoingVideoFrameCount++;
            _lastOutgoingVideoSendError = null;
            QueueMediaDiagnosticRefresh();
        }
        catch (Exception ex)
        {
            // Encode and send exceptions are stored instead of rethrown, so one failed frame does
            // not stop pacing and the next tick tries again.
            _lastOutgoingVideoSendError = ex.Message;
            QueueMediaDiagnosticRefresh();
        }
        finally
        {
            // Always cleared here, so a failure cannot block later ticks.
            _videoFrameSendInProgress = false;
        }
    }

    /// <summary>
    /// Forces a key frame when one is requested, when none has been sent yet, or when the interval
    /// since the last one has passed; a different interval applies depending on whether remote
    /// video is visible.
    /// </summary>
    private bool ShouldForceOutgoingVp8KeyFrame()
    {
        if (_forceNextOutgoingVideoKeyFrame || _lastOutgoingVideoKeyFrameUtc == DateTime.MinValue)
        {
            return true;
        }

        var now = DateTime.UtcNow;
        var interval = _remoteVideoVisible
            ? OutgoingVp8KeyFrameInterval
            : OutgoingVp8RecoveryKeyFrameInterval;
        return now - _lastOutgoingVideoKeyFrameUtc >= interval;
    }

    /// <summary>
    /// Returns true at most once per refresh interval and records the time as a side effect, so
    /// each true result uses up that interval.
    /// </summary>
    private bool ShouldRefreshLocalVideoPreview()
    {
        var now = DateTime.UtcNow;
        if (_lastLocalVideoPreviewUpdateUtc != DateTime.MinValue &&
            now - _lastLocalVideoPreviewUpdateUtc < LocalVideoPreviewRefreshInterval)
        {
            return false;
        }

        _lastLocalVideoPreviewUpdateUtc = now;
        return true;
    }

    private void QueueMediaDiagnosticRefresh()
    {
        // Footer diagnostics are refreshed only on development builds.
        if (!MochaBuildInfo.IsDevelopmentChannel)
        {
            return;
        }

        // Allows at most one footer refresh per MediaDiagnosticRefreshInterval; a MinValue
        // timestamp counts as never refreshed, so the first call always passes.
        var now = DateTime.UtcNow;
        if (_lastMediaDiagnosticRefreshUtc != DateTime.MinValue &&
            now - _lastMediaDiagnosticRefreshUtc < MediaDiagnosticRefreshInterval)
        {
            return;
        }

        _lastMediaDiagnosticRefreshUtc = now;
        Dispatcher.BeginInvoke(RefreshConversationFooter);
    }

    private void ConversationSpeakerSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The slider value is rounded to a whole percent, so 72.6 becomes 73, and the player gets
        // it immediately.
        _conversationSpeakerVolumePercent = (int)Math.Round(e.NewValue);
        _conversationSpeakerPlayer.SetVolumePercent(_conversationSpeakerVolumePercent);
    }

    private void ConversationMicrophoneSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The slider percent becomes a gain from 0 to 1, so 80 becomes 0.8; values outside 0 to
        // 100 are clamped.
        _conversationMicrophoneScale = Math.Clamp((float)(e.NewValue / 100.0), 0f, 1f);
    }

    /// <summary>
    /// Resets the failure count, then runs the shared local-failure teardown; when video is not
    /// active it does nothing.
    /// </summary>
    private async Task HandleCameraTransportFailureAsync()
    {
        if (!_isVideoConversationActive)
        {
            return;
        }

        _consecutiveVideoCaptureFailures = 0;
        await HandleUnexpectedLocalMediaFailureAsync("Mocha Messenger lost access to the selected camera.");
    }

    private static string DescribeMediaConversation(MediaInviteMode mode)
        => mode == MediaInviteMode.VideoAndVoice ? "video and voice" : "voice";

    /// <summary>
    /// Returns null when no camera name is set; otherwise returns the device with that name,
    /// compared ignoring case, or the first listed device.
    /// </summary>
    private LegacyVideoDevice? ResolvePreferredVideoDevice()
    {
        var devices = MochaLegacyMediaDevices.EnumerateVideoDevicesForSelection();
        if (string.IsNullOrWhiteSpace(_preferredCameraName))
        {
            return null;
        }

        return devices.FirstOrDefault(device =>
                   !string.IsNullOrWhiteSpace(_preferredCameraName) &&
                   string.Equals(device.Name, _preferredCameraName, StringComparison.OrdinalIgnoreCase)) ??
               devices.FirstOrDefault();
    }

    /// <summary>
    /// Returns the device whose name matches the preferred microphone ignoring case, otherwise the
    /// first listed device, or null when none are listed.
    /// </summary>
    private LegacyAudioInputDevice? ResolvePreferredMicrophoneDevice()
    {
        var devices = MochaLegacyMediaDevices.EnumerateAudioInputDevices();
        return devices.FirstOrDefault(device =>
                   !string.IsNullOrWhiteSpace(_preferredMicrophoneName) &&
                   string.Equals(device.Name, _preferredMicrophoneName, StringComparison.OrdinalIgnoreCase)) ??
               devices.FirstOrDefault();
    }

    /// <summary>
    /// Same choice as the microphone lookup, using the preferred speaker name.
    /// </summary>
    private LegacyAudioOutputDevice? ResolvePreferredSpeakerDevice()
    {
        var devices = MochaLegacyMediaDevices.EnumerateAudioOutputDevices();
        return devices.FirstOrDefault(device =>
                   !string.IsNullOrWhiteSpace(_preferredSpeakerName) &&
                   string.Equals(device.Name, _preferredSpeakerName, StringComparison.OrdinalIgnoreCase)) ??
               devices.FirstOrDefault();
    }

    /// <summary>
    /// Keeps running capture only when it is on the first device in the ordered list with the
    /// current sample rate and frame duration; otherwise it restarts, trying devices in order until
    /// one starts.
    /// </summary>
    private bool EnsureMicrophoneCaptureReady()
    {
        var orderedDevices = GetOrderedMicrophoneDevices();
        if (orderedDevices.Count == 0)
        {
            _conversationMicrophoneMonitor.Stop();
            _activeMicrophoneDeviceId = -1;
            return false;
        }

        var desiredSampleRate = _activeMediaAudioSettings.SampleRate;
        var desiredFrameDurationMs = _activeMediaAudioSettings.FrameDurationMs;
        // The first ordered device is the preferred microphone when present, so capture running on
        // a fallback device is restarted on each call to retry the preferred one.
        if (_conversationMicrophoneMonitor.IsRunning &&
            _activeMicrophoneDeviceId == orderedDevices[0].Id &&
            _conversationMicrophoneMonitor.SampleRate == desiredSampleRate &&
            _conversationMicrophoneMonitor.FrameDurationMs == desiredFrameDurationMs)
        {
            return true;
        }

        _conversationMicrophoneMonitor.Stop();
        _activeMicrophoneDeviceId = -1;

        foreach (var device in orderedDevices)
        {
            if (_conversationMicrophoneMonitor.Start(
                    device.Id,
                    desiredSampleRate,
                    desiredFrameDurationMs))
            {
                _activeMicrophoneDeviceId = device.Id;
                return true;
            }
        }

        // Every device failed to start, so capture stays stopped with the device id at -1.
        return false;
    }

    /// <summary>
    /// Follows the same pattern as the microphone check, and applies the stored volume again even
    /// when the running player is kept.
    /// </summary>
    private bool EnsureSpeakerPlaybackReady()
    {
        var orderedDevices = GetOrderedSpeakerDevices();
        if (orderedDevices.Count == 0)
        {
            _conversationSpeakerPlayer.Stop();
            _activeSpeakerDeviceId = -1;
            return false;
        }

        var desiredSampleRate = _activeMediaAudioSettings.SampleRate;
        if (_conversationSpeakerPlayer.IsStarted &&
            _activeSpeakerDeviceId == orderedDevices[0].Id &&
            _conversationSpeakerPlayer.SampleRate == desiredSampleRate)
        {
            _conversationSpeakerPlayer.SetVolumePercent(_conversationSpeakerVolumePercent);
            return true;
        }

        _conversationSpeakerPlayer.Stop();
        _activeSpeakerDeviceId = -1;

        foreach (var device in orderedDevices)
        {
            // The volume is passed at start and set again once the device has started.
            if (_conversationSpeakerPlayer.Start(device.Id, _conversationSpeakerVolumePercent, desiredSampleRate))
            {
                _activeSpeakerDeviceId = device.Id;
                _conversationSpeakerPlayer.SetVolumePercent(_conversationSpeakerVolumePercent);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Lists microphones with the preferred one, matched by name ignoring case, moved to the front;
    /// the others keep enumeration order.
    /// </summary>
    private List<LegacyAudioInputDevice> GetOrderedMicrophoneDevices()
    {
        var devices = MochaLegacyMediaDevices.EnumerateAudioInputDevices().ToList();
        if (string.IsNullOrWhiteSpace(_preferredMicrophoneName))
        {
            return devices;
        }

        var preferredDevice = devices.FirstOrDefault(device =>
            string.Equals(device.Name, _preferredMicrophoneName, StringComparison.OrdinalIgnoreCase));
        if (preferredDevice is null)
        {
            return devices;
        }

        // Remove and then Insert at 0 moves the match to the front, so [A, B, C] with C preferred
        // becomes [C, A, B].
        devices.Remove(preferredDevice);
        devices.Insert(0, preferredDevice);
        return devices;
    }

    /// <summary>
    /// Same ordering as the microphone list, using the preferred speaker name.
    /// </summary>
    private List<LegacyAudioOutputDevice> GetOrderedSpeakerDevices()
    {
        var devices = MochaLegacyMediaDevices.EnumerateAudioOutputDevices().ToList();
        if (string.IsNullOrWhiteSpace(_preferredSpeakerName))
        {
            return devices;
        }

        var preferredDevice = devices.FirstOrDefault(device =>
            string.Equals(device.Name, _preferredSpeakerName, StringComparison.OrdinalIgnoreCase));
        if (preferredDevice is null)
        {
            return devices;
        }

        devices.Remove(preferredDevice);
        devices.Insert(0, preferredDevice);
        return devices;
    }

    /// <summary>
    /// Scales 16-bit PCM samples by the gain into a new array, writing each sample back low byte
    /// first; at a gain of 0.999 or more the input array is returned as is.
    /// </summary>
    private static byte[] ScalePcmChunk(byte[] audioChunk, float scale)
    {
        if (scale >= 0.999f)
        {
            return audioChunk;
        }

        var bytes = new byte[audioChunk.Length];
        // Steps two bytes per sample; an odd trailing byte stays zero in the new array.
        for (var i = 0; i + 1 < audioChunk.Length; i += 2)
        {
            var sample = BitConverter.ToInt16(audioChunk, i);
            // The result is rounded and clamped to the 16-bit range, so sample 1000 at gain 0.5
            // becomes 500.
            var scaledSample = (short)Math.Clamp((int)Math.Round(sample * scale), short.MinValue, short.MaxValue);
            bytes[i] = (byte)(scaledSample & 0xFF);
            bytes[i + 1] = (byte)((scaledSample >> 8) & 0xFF);
        }

        return bytes;
    }

    /// <summary>
    /// Uses the first ready transport: the UDP media link, then the stream media link, and
    /// otherwise the conversation channel with the chunk base64-encoded in a payload.
    /// </summary>
    private Task SendOutgoingAudioChunkAsync(byte[] audioBytes)
    {
        if (_audioMediaConnectionReady && _audioMediaUdp is not null)
        {
            return _audioMediaUdp.SendPayloadAsync("AUD", audioBytes);
        }

        if (_audioMediaConnectionReady && _audioMediaSb is not null)
        {
            return _audioMediaSb.SendPayloadAsync("AUD", audioBytes);
        }

        return SendConversationPayloadAsync(new MediaPayload<string, string>("media-audio", Convert.ToBase64String(audioBytes)));
    }

    /// <summary>
    /// Same transport order as audio; only the UDP link receives the key-frame flag.
    /// </summary>
    private Task SendOutgoingVideoFrameAsync(byte[] frameBytes, bool isKeyFrame = false)
    {
        if (_videoMediaConnectionReady && _videoMediaUdp is not null)
        {
            return _videoMediaUdp.SendPayloadAsync("VID", frameBytes, default, isKeyFrame);
        }

        if (_videoMediaConnectionReady && _videoMediaSb is not null)
        {
            return _videoMediaSb.SendPayloadAsync("VID", frameBytes);
        }

        return SendConversationPayloadAsync(new MediaPayload<string, string>("media-video-frame", Convert.ToBase64String(frameBytes)));
    }

    /// <summary>
    /// Shows the connected status in the footer and clears the reconnecting flag. When called off
    /// the UI thread, repeated calls collapse into one dispatcher callback.
    /// </summary>
    private void MarkMediaTransportConnected()
    {
        // Checked before the thread test, so a background caller avoids a dispatch when the footer
        // already says connected and no reconnect is in progress.
        var shouldQueueDispatch =
            _isMediaReconnecting ||
            string.IsNullOrWhiteSpace(_footerStatusText) ||
            !_footerStatusText.StartsWith("Connected to ", StringComparison.Ordinal);
        if (!Dispatcher.CheckAccess())
        {
            if (!shouldQueueDispatch)
            {
                return;
            }

            // The flag keeps at most one callback queued; the callback resets it first, so a later
            // call can queue another.
            if (Interlocked.Exchange(ref _markMediaTransportConnectedQueued, 1) == 1)
            {
                return;
            }

            _ = Dispatcher.BeginInvoke(() =>
            {
                Interlocked.Exchange(ref _markMediaTransportConnectedQueued, 0);
                MarkMediaTransportConnected();
            });
            return;
        }

        if (!_isVoiceConversationActive && !_isVideoConversationActive)
        {
            return;
        }

        var connectedStatus = $"Connected to {ResolveConversationPeerLabel()}.";
        // Returns early when the footer already shows the same text and nothing is reconnecting,
        // which avoids a redundant refresh.
        if (!_isMediaReconnecting && string.Equals(_footerStatusText, connectedStatus, StringComparison.Ordinal))
        {
            return;
        }

        _isMediaReconnecting = false;
        _footerStatusText = connectedStatus;
        RefreshConversationFooter();
    }

    /// <summary>
    /// Raises the state-changed callback only when the active state differs from the last value
    /// reported, so repeated calls with no change raise nothing.
    /// </summary>
    private void NotifyMediaSessionStateChangedIfNeeded()
    {
        var hasActiveMediaConversation = HasActiveMediaConversation;
        if (_lastReportedMediaSessionActive == hasActiveMediaConversation)
        {
            return;
        }

        _lastReportedMediaSessionActive = hasActiveMediaConversation;
        _mediaSessionStateChanged?.Invoke();
    }

    /// <summary>
    /// Ends the conversation after a local device or transport failure. It clears pending invites
    /// and both conversation flags, updates the footer, media UI, transcript and dialog, then sends
    /// the peer a cancel with the reason "dropped".
    /// </summary>
    private async Task HandleUnexpectedLocalMediaFailureAsync(string message)
    {
        // Returns when nothing is active, so a second failure report after teardown does nothing.
        if (!_isVoiceConversationActive && !_isVideoConversationActive)
        {
            return;
        }

        CancelMediaRelayReconnect();
        // Computed before the flags are cleared below; an active video conversation counts as
        // video and voice.
        var mode = _isVideoConversationActive ? MediaInviteMode.VideoAndVoice : MediaInviteMode.Voice;
        var remoteLabel = ResolveConversationPeerLabel();
        var errorText = $"The {DescribeMediaConversation(mode)} conversation with {remoteLabel} ended unexpectedly.";
        var dialogMessage = string.IsNullOrWhiteSpace(message)
            ? $"The {DescribeMediaConversation(mode)} conversation with {remoteLabel} was dropped unexpectedly."
            : $"The {DescribeMediaConversation(mode)} conversation with {remoteLabel} was dropped unexpectedly.{Environment.NewLine}{Environment.NewLine}{message.Trim()}";

        _pendingOutgoingMediaInvite = null;
        _pendingIncomingMediaInvite = null;
        CancelPendingIncomingMediaInviteTimeout();
        _isVoiceConversationActive = false;
        _isVideoConversationActive = false;
        _footerStatusText = null;
        RefreshConversationFooter();
        RefreshMediaStateUi();
        AddErrorTranscriptLine(errorText);
        // MessageBox.Show is modal, so the cancel is sent only after the user closes the dialog.
        ShowMediaSessionDroppedDialog(dialogMessage);
        try
        {
            // Each cancel gets a new id; a blank message is sent as null, otherwise trimmed. Send
            // errors are ignored because local teardown is already complete.
            await SendConversationPayloadAsync(new MediaCancelPayload<string, string, string, string, string>(
                "media-cancel",
                Guid.NewGuid().ToString("N"),
                ToWireMediaMode(mode),
                "dropped",
                string.IsNullOrWhiteSpace(message) ? null : message.Trim()));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Clears the same state as the local-failure path for a session the peer reported as dropped,
    /// but sends nothing back.
    /// </summary>
    private void EndUnexpectedRemoteMediaSession(MediaInviteMode mode, string remoteLabel, string remoteMessage)
    {
        CancelMediaRelayReconnect();
        _pendingOutgoingMediaInvite = null;
        _pendingIncomingMediaInvite = null;
        CancelPendingIncomingMediaInviteTimeout();
        _isVoiceConversationActive = false;
        _isVideoConversationActive = false;
        _footerStatusText = null;
        RefreshConversationFooter();
        RefreshMediaStateUi();
        AddErrorTranscriptLine($"The {DescribeMediaConversation(mode)} conversation with {remoteLabel} ended unexpectedly.");
        var dialogMessage = string.IsNullOrWhiteSpace(remoteMessage)
            ? $"The {DescribeMediaConversation(mode)} conversation with {remoteLabel} was dropped unexpectedly."
            : $"The {DescribeMediaConversation(mode)} conversation with {remoteLabel} was dropped unexpectedly.{Environment.NewLine}{Environment.NewLine}{remoteMessage.Trim()}";
        ShowMediaSessionDroppedDialog(dialogMessage);
    }

    /// <summary>
    /// Moves to the UI thread with Dispatcher.Invoke, which waits, so a background caller is
    /// blocked until the dialog is closed.
    /// </summary>
    private void ShowMediaSessionDroppedDialog(string details)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => ShowMediaSessionDroppedDialog(details));
            return;
        }

        // Adds a fixed error code line after the details.
        var message = details + Environment.NewLine + Environment.NewLine + "Error code: MM-3601";
        MessageBox.Show(
            this,
            message,
            "Call ended unexpectedly",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }

    /// <summary>
    /// While video is active, hides remote video when frames stop for longer than the stale
    /// timeout, and shows the no-video placeholder if none arrive within the handshake timeout; the
    /// timer stops itself once video ends.
    /// </summary>
    private void RemoteVideoStatusTimer_Tick(object? sender, EventArgs e)
    {
        if (!_isVideoConversationActive)
        {
            _remoteVideoStatusTimer.Stop();
            return;
        }

        var now = DateTime.UtcNow;
        if (_remoteVideoVisible)
        {
            if (_lastRemoteVideoFrameUtc != DateTime.MinValue &&
                now - _lastRemoteVideoFrameUtc > RemoteVideoStaleTimeout)
            {
                // Clears the queued UI frames, the dispatch flag, pending frames and the jitter
                // buffer, so later frames start from an empty buffer.
                _remoteVideoVisible = false;
                ConversationRemoteVideoImage.Source = null;
                _incomingRemoteVideoUiQueue.Clear();
                Interlocked.Exchange(ref _incomingRemoteVideoUiDispatchQueued, 0);
                _pendingRemoteVideoFrames.Clear();
                _incomingVideoJitterBuffer.Reset();
                SetCameraPlaceholderText(NoRemoteVideoPlaceholderText);
            }
        }
        else if (_videoConversationStartedUtc != DateTime.MinValue &&
                 now - _videoConversationStartedUtc > RemoteVideoHandshakeTimeout &&
                 string.Equals(_cameraPreviewStatusText, DefaultVideoPlaceholderText, StringComparison.Ordinal))
        {
            // Only replaces the default placeholder; any other status text already set is kept.
            SetCameraPlaceholderText(NoRemoteVideoPlaceholderText);
        }

        UpdateRemoteVideoSurfaceVisibility();
    }

    /// <summary>
    /// Works out every video surface's visibility from the conversation flags in one place. The
    /// remote image shows only when remote video is visible, not popped out to the
    /// picture-in-picture window, and no reconnect is in progress.
    /// </summary>
    private void UpdateRemoteVideoSurfaceVisibility()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(UpdateRemoteVideoSurfaceVisibility);
            return;
        }

        var remoteVideoPopped = _isVideoConversationActive && _pictureInPictureWindow is not null;
        var mediaReconnecting = _isVideoConversationActive && _isMediaReconnecting;
        var showRemoteVideoSurface = _isVideoConversationActive &&
                                    _remoteVideoVisible &&
                                    !remoteVideoPopped &&
                                    !mediaReconnecting;
        var showPlaceholderSurface = _isVideoConversationActive && !showRemoteVideoSurface;
        // The local preview inset needs a preview frame, the picture-in-picture option turned on,
        // and no separate window open.
        var showLocalVideoPreviewSurface = _isVideoConversationActive &&
                                           _hasLocalVideoPreviewFrame &&
                                           (showRemoteVideoSurface || showPlaceholderSurface) &&
                                           _showPictureInPicture &&
                                           _pictureInPictureWindow is null;
        // Reconnecting text comes before popped-out text, which comes before the current status
        // text.
        var placeholderText = mediaReconnecting
            ? ReconnectingVideoPlaceholderText
            : remoteVideoPopped
            ? PoppedOutVideoPlaceholderText
            : _cameraPreviewStatusText;
        // The no-video icon stays hidden for the default placeholder text and while popped out or
        // reconnecting.
        var showNoVideoIcon = showPlaceholderSurface &&
                              !remoteVideoPopped &&
                              !mediaReconnecting &&
                              !string.Equals(placeholderText, DefaultVideoPlaceholderText, StringComparison.Ordinal);

        ConversationRemoteVideoImage.Visibility = showRemoteVideoSurface ? Visibility.Visible : Visibility.Collapsed;
        ConversationCameraPlaceholderPanel.Visibility = showPlaceholderSurface ? Visibility.Visible : Visibility.Collapsed;
        ConversationCameraNoVideoIcon.Visibility = showNoVideoIcon ? Visibility.Visible : Visibility.Collapsed;
        ConversationCameraPreviewStatusText.Text = placeholderText;
        ConversationCameraPreviewStatusText.Visibility = showPlaceholderSurface ? Visibility.Visible : Visibility.Collapsed;
        ConversationLocalVideoPreviewBorder.Visibility = showLocalVideoPreviewSurface ? Visibility.Visible : Visibility.Collapsed;

        if (_pictureInPictureWindow is not null)
        {
            // The popped-out window is hidden, not closed, when video ends.
            _pictureInPictureWindow.Visibility = _isVideoConversationActive
                ? Visibility.Visible
                : Visibility.Hidden;
        }
    }

    /// <summary>
    /// Setting the last frame time to MinValue stops the timer's stale check from firing until a
    /// new frame arrives.
    /// </summary>
    private void ClearRemoteVideoFrame()
    {
        _remoteVideoVisible = false;
        _lastRemoteVideoFrameUtc = DateTime.MinValue;
        ConversationRemoteVideoImage.Source = null;
        UpdateRemotePictureInPictureFrame(null);
        UpdateRemoteVideoSurfaceVisibility();
    }

    /// <summary>
    /// Clears the pending frame under the preview lock and resets the dispatch flag, so a preview
    /// queued later is dispatched again.
    /// </summary>
    private void ClearLocalVideoPreview()
    {
        _hasLocalVideoPreviewFrame = false;
        lock (_localVideoPreviewSync)
        {
            _pendingLocalVideoPreviewFrame = null;
        }

        Interlocked.Exchange(ref _localVideoPreviewDispatchQueued, 0);
        ConversationLocalVideoPreviewImage.Source = null;
        ConversationLocalVideoPreviewBorder.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Updates the preview directly on the UI thread; the first frame also recomputes visibility so
    /// the preview inset appears.
    /// </summary>
    private void UpdateLocalVideoPreview(byte[] frameBytes)
    {
        var image = CreateBitmapImage(frameBytes);
        if (image is null)
        {
            return;
        }

        var changedVisibility = !_hasLocalVideoPreviewFrame;
        _hasLocalVideoPreviewFrame = true;
        ConversationLocalVideoPreviewImage.Source = image;
        if (changedVisibility)
        {
            UpdateRemoteVideoSurfaceVisibility();
        }
    }

    /// <summary>
    /// Builds the image on the calling thread and passes it to the coalescing queue, or does
    /// nothing if no image could be built.
    /// </summary>
    private void QueueLocalVideoPreviewUpdate(byte[] frameBytes)
    {
        var image = CreateBitmapImage(frameBytes);
        if (image is null)
        {
            return;
        }

        QueueLocalVideoPreviewImageSource(image);
    }

    private void UpdateLocalVideoPreview(MochaRawVideoFrame frame)
    {
        var image = CreateBitmapSource(frame);
        if (image is null)
        {
            return;
        }

        var changedVisibility = !_hasLocalVideoPreviewFrame;
        _hasLocalVideoPreviewFrame = true;
        ConversationLocalVideoPreviewImage.Source = image;
        if (changedVisibility)
        {
            UpdateRemoteVideoSurfaceVisibility();
        }
    }

    private void QueueLocalVideoPreviewUpdate(MochaRawVideoFrame frame)
    {
        var image = CreateBitmapSource(frame);
        if (image is null)
        {
            return;
        }

        QueueLocalVideoPreviewImageSource(image);
    }

    /// <summary>
    /// Keeps only the newest pending image, and the flag allows one dispatcher callback at a time.
    /// Frames that arrive faster than the UI drains them replace each other instead of piling up.
    /// </summary>
    private void QueueLocalVideoPreviewImageSource(ImageSource imageSource)
    {
        lock (_localVideoPreviewSync)
        {
            _pendingLocalVideoPreviewFrame = imageSource;
        }

        if (Interlocked.Exchange(ref _localVideoPreviewDispatchQueued, 1) == 1)
        {
            return;
        }

        // Loaded priority is below Render, so preview updates run after render work already
        // queued.
        _ = Dispatcher.BeginInvoke(
            DispatcherPriority.Loaded,
            new Action(DrainLocalVideoPreviewOnUiThread));
    }
}
