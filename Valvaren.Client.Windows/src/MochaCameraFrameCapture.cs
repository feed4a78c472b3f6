/*
 * Connects to a capture driver by index and returns single frames as BGRA pixels or as JPEG bytes.
 * ConnectDevice starts a dedicated STA thread that runs a Dispatcher, and every step that touches
 * the capture window (connect, grab, disconnect) is invoked there while _sync is held. A grab
 * sends WM_CAP_GRAB_FRAME_NOSTOP. The driver calls OnFrameCaptured inside that message, and the
 * callback copies the bytes into _grabbedFrame. CaptureFrame then converts those bytes using the
 * format read at connect time, and the public capture methods scale the result with GDI+.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using Drawing = System.Drawing;
using DrawingImaging = System.Drawing.Imaging;

namespace Valvaren.Client.Windows;

/// <summary>
/// Grabs single frames from a Video for Windows capture driver. The hidden capture window lives on
/// a thread of its own with a message loop, so any thread can ask for a frame without waiting on
/// the UI thread; every capture call runs there in turn.
/// </summary>
internal sealed class MochaCameraFrameCapture : IMochaCameraFrameSource
{
    /// <summary>
    /// Held by connect, disconnect and the whole of each grab, so these calls never overlap.
    /// </summary>
    private readonly object _sync = new();
    private readonly NativeMethods.CapVideoStreamCallback _frameCallback;
    private Dispatcher? _captureDispatcher;
    private IntPtr _captureWindow = IntPtr.Zero;
    /// <summary>
    /// The header read back from the driver at connect time; it describes the bytes that every
    /// later grab delivers.
    /// </summary>
    private NativeMethods.BITMAPINFOHEADER _format;
    /// <summary>
    /// Written only on the capture thread by the callback, and cleared before each grab so an old
    /// frame is never returned.
    /// </summary>
    private byte[]? _grabbedFrame;

    public MochaCameraFrameCapture()
    {
        // The delegate is kept in a field so the collector cannot free it while the driver holds it.
        _frameCallback = OnFrameCaptured;
    }

    public bool IsConnected => _captureWindow != IntPtr.Zero;

    public int CaptureWidth { get; private set; }

    public int CaptureHeight { get; private set; }

    public int PreviewRateMs { get; private set; }

    public string DebugStatus { get; private set; } = "Not connected.";

    /// <summary>
    /// previewRateMs is only recorded in PreviewRateMs here; it is not sent to the driver.
    /// </summary>
    public bool ConnectDevice(int deviceId, int width = 160, int height = 120, int previewRateMs = 66)
    {
        lock (_sync)
        {
            // Any earlier connection and its thread are torn down first, so switching devices
            // takes a single call.
            DisconnectCore();
            _captureDispatcher = StartCaptureThread();
            if (!_captureDispatcher.Invoke(() => ConnectOnCaptureThread(deviceId, width, height)))
            {
                // DisconnectCore resets DebugStatus to "Not connected.", so the failure message is
                // saved and put back after the thread from StartCaptureThread is shut down.
                var status = DebugStatus;
                DisconnectCore();
                DebugStatus = status;
                return false;
            }

            // These record the size that was asked for; the driver may deliver another size, which
            // _format holds.
            CaptureWidth = width;
            CaptureHeight = height;
            PreviewRateMs = previewRateMs;
            return true;
        }
    }

    /// <summary>
    /// The frame is scaled to maxWidth x maxHeight; null means no frame was available.
    /// </summary>
    public byte[]? CaptureJpegFrame(int maxWidth, int maxHeight, long quality = 40L)
    {
        var frame = CaptureFrame();
        if (frame is null)
        {
            return null;
        }

        using var bitmap = CreateScaledBitmap(frame, maxWidth, maxHeight);
        var jpegEncoder = DrawingImaging.ImageCodecInfo.GetImageEncoders().First(codec => codec.FormatID == DrawingImaging.ImageFormat.Jpeg.Guid);
        using var parameters = new DrawingImaging.EncoderParameters(1);
        // Quality is clamped before encoding, so 150 becomes 100.
        parameters.Param[0] = new DrawingImaging.EncoderParameter(DrawingImaging.Encoder.Quality, Math.Clamp(quality, 0L, 100L));
        using var stream = new MemoryStream();
        bitmap.Save(stream, jpegEncoder, parameters);
        return stream.ToArray();
    }

    /// <summary>
    /// The frame is scaled to maxWidth x maxHeight; null means no frame was available.
    /// </summary>
    public MochaRawVideoFrame? CaptureBgraFrame(int maxWidth, int maxHeight)
    {
        var frame = CaptureFrame();
        // A frame already at the target size is returned as converted, with no GDI+ pass.
        if (frame is null || (frame.Width == maxWidth && frame.Height == maxHeight))
        {
            return frame;
        }

        using var bitmap = CreateScaledBitmap(frame, maxWidth, maxHeight);
        var bounds = new Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height);
        var data = bitmap.LockBits(bounds, DrawingImaging.ImageLockMode.ReadOnly, DrawingImaging.PixelFormat.Format32bppArgb);
        try
        {
            // Rows are copied one by one using data.Stride, so the result is packed at width * 4
            // bytes per row whatever stride GDI+ uses.
            var stride = bitmap.Width * 4;
            var pixels = new byte[stride * bitmap.Height];
            for (var row = 0; row < bitmap.Height; row++)
            {
                Marshal.Copy(data.Scan0 + row * data.Stride, pixels, row * stride, stride);
            }

            return new MochaRawVideoFrame(bitmap.Width, bitmap.Height, stride, pixels);
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }

    public void Disconnect()
    {
        lock (_sync)
        {
            DisconnectCore();
        }
    }

    public void Dispose()
    {
        Disconnect();
    }

    /// <summary>
    /// Blocks until the new thread has published its Dispatcher, so the returned value is set;
    /// Dispatcher.Run then pumps the messages the capture window depends on, and IsBackground keeps
    /// the thread from holding the process open.
    /// </summary>
    private static Dispatcher StartCaptureThread()
    {
        Dispatcher? dispatcher = null;
        using var started = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            dispatcher = Dispatcher.CurrentDispatcher;
            started.Set();
            Dispatcher.Run();
        })
        {
            IsBackground = true,
            Name = "Mocha camera capture"
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        started.Wait();
        return dispatcher!;
    }

    private bool ConnectOnCaptureThread(int deviceId, int width, int height)
    {
        var window = NativeMethods.capCreateCaptureWindow("MochaCameraCapture", 0, 0, 0, width, height, IntPtr.Zero, 0);
        if (window == IntPtr.Zero)
        {
            DebugStatus = "The capture window could not be created.";
            return false;
        }

        // A zero result means the driver did not connect; the window is destroyed so nothing is
        // left behind.
        if (NativeMethods.SendMessage(window, NativeMethods.WM_CAP_DRIVER_CONNECT, deviceId, IntPtr.Zero) == IntPtr.Zero)
        {
            NativeMethods.DestroyWindow(window);
            DebugStatus = $"Capture driver {deviceId} did not connect.";
            return false;
        }

        // 24-bit RGB at the asked size is requested; a driver that refuses keeps its own format,
        // which is read back and converted per frame.
        var requested = new NativeMethods.BITMAPINFOHEADER
        {
            biSize = (uint)Marshal.SizeOf<NativeMethods.BITMAPINFOHEADER>(),
            biWidth = width,
            biHeight = height,
            biPlanes = 1,
            biBitCount = 24,
            biCompression = NativeMethods.BI_RGB,
            biSizeImage = (uint)(((width * 3 + 3) & ~3) * height)
        };
        // The message takes a pointer, so the header is copied to unmanaged memory. For a width of
        // 161, a row is 483 bytes padded to 484, so biSizeImage is 484 * height.
        var formatBuffer = Marshal.AllocHGlobal((int)requested.biSize);
        try
        {
            Marshal.StructureToPtr(requested, formatBuffer, false);
            NativeMethods.SendMessage(window, NativeMethods.WM_CAP_SET_VIDEOFORMAT, (nint)requested.biSize, formatBuffer);
        }
        finally
        {
            Marshal.FreeHGlobal(formatBuffer);
        }

        // The driver's format can carry a colour table after the header, so its full size is
        // asked first.
        var formatSize = (int)NativeMethods.SendMessage(window, NativeMethods.WM_CAP_GET_VIDEOFORMAT, 0, IntPtr.Zero);
        // The buffer is at least one header long, so the PtrToStructure call below never reads
        // past it.
        formatBuffer = Marshal.AllocHGlobal(Math.Max(formatSize, (int)requested.biSize));
        try
        {
            // A reported size smaller than a header means there is no usable format; the driver is
            // disconnected and the window destroyed before the method returns false.
            if (formatSize < requested.biSize ||
                NativeMethods.SendMessage(window, NativeMethods.WM_CAP_GET_VIDEOFORMAT, formatSize, formatBuffer) == IntPtr.Zero)
            {
                NativeMethods.SendMessage(window, NativeMethods.WM_CAP_DRIVER_DISCONNECT, 0, IntPtr.Zero);
                NativeMethods.DestroyWindow(window);
                DebugStatus = $"Capture driver {deviceId} reported no video format.";
                return false;
            }

            // Only the header is kept; any colour table that follows it is dropped with the
            // buffer.
            _format = Marshal.PtrToStructure<NativeMethods.BITMAPINFOHEADER>(formatBuffer);
        }
        finally
        {
            Marshal.FreeHGlobal(formatBuffer);
        }

        // The callback is installed last and _captureWindow is set only here, so IsConnected is
        // true only for a fully set-up connection.
        NativeMethods.SendMessage(window, NativeMethods.WM_CAP_SET_CALLBACK_FRAME, 0, Marshal.GetFunctionPointerForDelegate(_frameCallback));
        _captureWindow = window;
        DebugStatus = $"Capture driver {deviceId}: {_format.biWidth}x{Math.Abs(_format.biHeight)}, {_format.biBitCount} bits, compression 0x{_format.biCompression:X8}.";
        return true;
    }

    private MochaRawVideoFrame? CaptureFrame()
    {
        lock (_sync)
        {
            // Returns null when no thread is running; Invoke runs the grab synchronously on the
            // capture thread while _sync stays held.
            return _captureDispatcher?.Invoke(() =>
            {
                if (_captureWindow == IntPtr.Zero)
                {
                    return null;
                }

                // The driver calls the frame callback inside this message, on this thread.
                _grabbedFrame = null;
                // The grab fails if the message returns zero or if the callback never stored any
                // data.
                if (NativeMethods.SendMessage(_captureWindow, NativeMethods.WM_CAP_GRAB_FRAME_NOSTOP, 0, IntPtr.Zero) == IntPtr.Zero ||
                    _grabbedFrame is null)
                {
                    return null;
                }

                return ConvertToBgra(_format, _grabbedFrame);
            });
        }
    }

    private IntPtr OnFrameCaptured(IntPtr window, IntPtr videoHeader)
    {
        // The pixels are copied out because lpData belongs to the driver.
        var header = Marshal.PtrToStructure<NativeMethods.VIDEOHDR>(videoHeader);
        if (header.lpData != IntPtr.Zero && header.dwBytesUsed > 0)
        {
            var data = new byte[header.dwBytesUsed];
            Marshal.Copy(header.lpData, data, 0, data.Length);
            _grabbedFrame = data;
        }

        return 1;
    }

    /// <summary>
    /// Callers hold _sync. On its own thread the window's callback is cleared first, then the
    /// driver is disconnected and the window destroyed; after that, InvokeShutdown ends the
    /// dispatcher loop and the thread exits.
    /// </summary>
    private void DisconnectCore()
    {
        if (_captureDispatcher is null)
        {
            return;
        }

        _captureDispatcher.Invoke(() =>
        {
            if (_captureWindow == IntPtr.Zero)
            {
                return;
            }

            NativeMethods.SendMessage(_captureWindow, NativeMethods.WM_CAP_SET_CALLBACK_FRAME, 0, IntPtr.Zero);
            NativeMethods.SendMessage(_captureWindow, NativeMethods.WM_CAP_DRIVER_DISCONNECT, 0, IntPtr.Zero);
            NativeMethods.DestroyWindow(_captureWindow);
            _captureWindow = IntPtr.Zero;
        });
        _captureDispatcher.InvokeShutdown();
        _captureDispatcher = null;
        CaptureWidth = 0;
        CaptureHeight = 0;
        PreviewRateMs = 0;
        DebugStatus = "Not connected.";
    }

    /// <summary>
    /// Uncompressed 24- or 32-bit RGB and YUY2, the formats Video for Windows drivers deliver
    /// uncompressed, become top-down BGRA; other formats give null.
    /// </summary>
    private static MochaRawVideoFrame? ConvertToBgra(NativeMethods.BITMAPINFOHEADER format, byte[] data)
    {
        var width = format.biWidth;
        var height = Math.Abs(format.biHeight);
        if (width <= 0 || height == 0)
        {
            return null;
        }

        // The output is always top-down and four bytes per pixel.
        var pixels = new byte[width * height * 4];
        if (format.biCompression == NativeMethods.BI_RGB && format.biBitCount is 24 or 32)
        {
            // DIB rows are padded to four bytes and stored bottom-up unless the height is negative.
            var bytesPerPixel = format.biBitCount / 8;
            // Source rows are padded to four bytes, so a 24-bit row of width 161 is 483 bytes
            // rounded up to 484.
            var sourceStride = (width * bytesPerPixel + 3) & ~3;
            // Data shorter than a full image gives null instead of reading past the array.
            if (data.Length < sourceStride * height)
            {
                return null;
            }

            for (var row = 0; row < height; row++)
            {
                // With positive biHeight the image is stored bottom-up, so output row 0 reads the
                // last source row.
                var sourceRow = (format.biHeight > 0 ? height - 1 - row : row) * sourceStride;
                for (var column = 0; column < width; column++)
                {
                    var source = sourceRow + column * bytesPerPixel;
                    var target = (row * width + column) * 4;
                    // The first three bytes are copied in B, G, R order; a 32-bit source's fourth
                    // byte is ignored and alpha is set to 255.
                    pixels[target] = data[source];
                    pixels[target + 1] = data[source + 1];
                    pixels[target + 2] = data[source + 2];
                    pixels[target + 3] = 255;
                }
            }
        }
        else if (format.biCompression == NativeMethods.FOURCC_YUY2)
        {
            // YUY2 is top-down, two pixels in four bytes (Y0 U Y1 V), converted with BT.601.
            if (data.Length < width * 2 * height)
            {
                return null;
            }

            for (var row = 0; row < height; row++)
            {
                for (var column = 0; column < width; column++)
                {
                    // Both pixels of a pair share U and V. For column 5, column & ~1 is 4, so both
                    // read the pair at (row * width + 4) * 2, and column 5 takes its Y from byte
                    // pair + 2.
                    var pair = (row * width + (column & ~1)) * 2;
                    // These are BT.601 coefficients in fixed point scaled by 256 (298 is about
                    // 1.164 * 256); adding 128 before shifting right by 8 rounds the result, and
                    // each channel is clamped to 0..255.
                    var luma = 298 * (data[pair + (column & 1) * 2] - 16);
                    var u = data[pair + 1] - 128;
                    var v = data[pair + 3] - 128;
                    var target = (row * width + column) * 4;
                    pixels[target] = (byte)Math.Clamp((luma + 516 * u + 128) >> 8, 0, 255);
                    pixels[target + 1] = (byte)Math.Clamp((luma - 100 * u - 208 * v + 128) >> 8, 0, 255);
                    pixels[target + 2] = (byte)Math.Clamp((luma + 409 * v + 128) >> 8, 0, 255);
                    pixels[target + 3] = 255;
                }
            }
        }
        else
        {
            return null;
        }

        return new MochaRawVideoFrame(width, height, width * 4, pixels);
    }

    private static Drawing.Bitmap CreateScaledBitmap(MochaRawVideoFrame frame, int width, int height)
    {
        // The pixel array is pinned so the GDI+ source bitmap can wrap it without copying; source
        // is disposed before the handle is freed.
        var pinned = GCHandle.Alloc(frame.Pixels, GCHandleType.Pinned);
        try
        {
            using var source = new Drawing.Bitmap(frame.Width, frame.Height, frame.Stride, DrawingImaging.PixelFormat.Format32bppArgb, pinned.AddrOfPinnedObject());
            // Each size is raised to at least 1, so a zero or negative request still gives a 1x1
            // bitmap, which the caller disposes.
            var scaled = new Drawing.Bitmap(Math.Max(width, 1), Math.Max(height, 1), DrawingImaging.PixelFormat.Format32bppArgb);
            using var graphics = Drawing.Graphics.FromImage(scaled);
            graphics.InterpolationMode = Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
            graphics.DrawImage(source, 0, 0, scaled.Width, scaled.Height);
            return scaled;
        }
        finally
        {
            pinned.Free();
        }
    }
}
