/*
 * Records a microphone through the Win32 waveIn API with event notification. Start opens the
 * device, queues a ring of native buffers and starts a background thread. That thread's
 * CaptureLoop walks the buffers in order, raises a peak level and the raw bytes for each filled
 * one, and hands it back to the driver. Stop clears the running flag, wakes and joins the thread,
 * then ReleaseDevice resets the device and frees the native memory. A failed requeue or three
 * seconds without data raises CaptureFailed and ends the loop.
 */
using System.Runtime.InteropServices;

namespace Valvaren.Client.Windows;

/// <summary>
/// Captures 16-bit mono PCM from a waveIn device, one buffer per frame. The events are raised on
/// the capture thread.
/// </summary>
internal sealed class MochaMicrophoneLevelMonitor : IDisposable
{
    /// <summary>
    /// Four frames queued with the driver give it room while a handler runs.
    /// </summary>
    private const int BufferCount = 4;
    /// <summary>
    /// Every waveIn header call is given this size, which must match the native WAVEHDR layout.
    /// </summary>
    private static readonly uint HeaderSize = (uint)Marshal.SizeOf<NativeMethods.WAVEHDR>();
    private readonly object _sync = new();
    private readonly List<IntPtr> _headers = [];
    private IntPtr _handle = IntPtr.Zero;
    private AutoResetEvent? _bufferDone;
    private Thread? _captureThread;
    /// <summary>
    /// Volatile because the capture thread reads it while other threads clear it.
    /// </summary>
    private volatile bool _running;

    public event Action<float>? LevelChanged;

    public event Action<byte[]>? AudioChunkCaptured;

    public event Action<string>? CaptureFailed;

    public bool IsRunning => _running;

    public uint SampleRate { get; private set; }

    public int FrameDurationMs { get; private set; }

    public bool Start(int deviceId, uint sampleRate, int frameDurationMs)
    {
        // Stopping first means a second Start releases the previous device and buffers before
        // opening a new one.
        Stop();
        lock (_sync)
        {
            var format = NativeMethods.CreatePcmFormat(sampleRate, 1, 16);
            _bufferDone = new AutoResetEvent(false);
            if (NativeMethods.waveInOpen(out _handle, (uint)deviceId, ref format, _bufferDone.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, NativeMethods.CALLBACK_EVENT) != 0)
            {
                _handle = IntPtr.Zero;
                ReleaseDevice();
                return false;
            }

            // Bytes per buffer are samples per frame times the block align, 2 bytes for 16-bit
            // mono. For example, 16000 Hz and 20 ms give 320 samples, which is 640 bytes. A
            // duration below 1 ms counts as 1.
            var frameBytes = (int)(sampleRate * (uint)Math.Max(frameDurationMs, 1) / 1000) * format.nBlockAlign;
            for (var index = 0; index < BufferCount; index++)
            {
                var header = Marshal.AllocHGlobal((int)HeaderSize);
                Marshal.StructureToPtr(new NativeMethods.WAVEHDR { lpData = Marshal.AllocHGlobal(frameBytes), dwBufferLength = (uint)frameBytes }, header, false);
                // The header joins the list before preparing, so ReleaseDevice frees it even when
                // preparing or queueing fails.
                _headers.Add(header);
                if (NativeMethods.waveInPrepareHeader(_handle, header, HeaderSize) != 0 ||
                    NativeMethods.waveInAddBuffer(_handle, header, HeaderSize) != 0)
                {
                    ReleaseDevice();
                    return false;
                }
            }

            if (NativeMethods.waveInStart(_handle) != 0)
            {
                ReleaseDevice();
                return false;
            }

            SampleRate = sampleRate;
            FrameDurationMs = frameDurationMs;
            _running = true;
            _captureThread = new Thread(CaptureLoop) { IsBackground = true, Name = "Mocha microphone capture" };
            _captureThread.Start();
            return true;
        }
    }

    public void Stop()
    {
        Thread? captureThread;
        lock (_sync)
        {
            _running = false;
            captureThread = _captureThread;
            _captureThread = null;
            // Wakes a loop blocked in its 200 ms wait, so it sees the cleared flag at once.
            _bufferDone?.Set();
        }

        // A handler that stops the monitor runs on the capture thread, which then leaves its loop
        // without touching the buffers again.
        if (captureThread is not null && captureThread != Thread.CurrentThread)
        {
            // Joining before ReleaseDevice keeps the capture thread from reading headers that are
            // about to be freed.
            captureThread.Join();
        }

        lock (_sync)
        {
            ReleaseDevice();
        }
    }

    public void Dispose()
    {
        Stop();
    }

    private void CaptureLoop()
    {
        var next = 0;
        var lastDataUtc = DateTime.UtcNow;
        while (_running)
        {
            // The timeout lets the loop recheck the running flag and the stall timer even when no
            // event arrives.
            _bufferDone?.WaitOne(200);
            // The driver returns buffers in the order they were added.
            while (_running)
            {
                var headerPointer = _headers[next];
                var header = Marshal.PtrToStructure<NativeMethods.WAVEHDR>(headerPointer);
                // The walk stops at the first buffer still held by the driver.
                if ((header.dwFlags & NativeMethods.WHDR_DONE) == 0)
                {
                    break;
                }

                var chunk = new byte[header.dwBytesRecorded];
                Marshal.Copy(header.lpData, chunk, 0, chunk.Length);
                if (chunk.Length > 0)
                {
                    lastDataUtc = DateTime.UtcNow;
                    LevelChanged?.Invoke(ComputePeakLevel(chunk));
                    AudioChunkCaptured?.Invoke(chunk);
                }

                if (!_running)
                {
                    // Returning here leaves this buffer unqueued; Stop resets the device and frees
                    // it.
                    return;
                }

                // Clearing the done flag and recorded count before requeueing keeps an old buffer
                // from being read again as new data.
                header.dwFlags &= ~NativeMethods.WHDR_DONE;
                header.dwBytesRecorded = 0;
                Marshal.StructureToPtr(header, headerPointer, false);
                if (NativeMethods.waveInAddBuffer(_handle, headerPointer, HeaderSize) != 0)
                {
                    ReportFailure();
                    return;
                }

                next = (next + 1) % _headers.Count;
            }

            // A device that was unplugged stops returning buffers without any error.
            if (_running && DateTime.UtcNow - lastDataUtc > TimeSpan.FromSeconds(3))
            {
                ReportFailure();
                return;
            }
        }
    }

    private void ReportFailure()
    {
        _running = false;
        CaptureFailed?.Invoke("Mocha Messenger lost access to the selected microphone.");
    }

    /// <summary>
    /// The loudest sample of the frame, 0 for silence and 1 at full scale.
    /// </summary>
    private static float ComputePeakLevel(byte[] pcm16)
    {
        var peak = 0;
        for (var offset = 0; offset + 1 < pcm16.Length; offset += 2)
        {
            peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(pcm16, offset)));
        }

        // Dividing by 32767 puts -32768 just above 1, and the clamp brings it back to 1.
        return Math.Min(peak / 32767f, 1f);
    }

    /// <summary>
    /// The driver hands every buffer back on reset, so headers are unprepared and freed only after
    /// it.
    /// </summary>
    private void ReleaseDevice()
    {
        if (_handle != IntPtr.Zero)
        {
            NativeMethods.waveInReset(_handle);
        }

        foreach (var header in _headers)
        {
            if (_handle != IntPtr.Zero)
            {
                NativeMethods.waveInUnprepareHeader(_handle, header, HeaderSize);
            }

            // The data pointer is read back from the native header, the only place it is kept.
            Marshal.FreeHGlobal(Marshal.PtrToStructure<NativeMethods.WAVEHDR>(header).lpData);
            Marshal.FreeHGlobal(header);
        }

        _headers.Clear();
        if (_handle != IntPtr.Zero)
        {
            NativeMethods.waveInClose(_handle);
            _handle = IntPtr.Zero;
        }

        _bufferDone?.Dispose();
        _bufferDone = null;
    }
}
