using System.IO;
using System.Runtime.InteropServices;
using static Valvaren.Client.Windows.MochaVpxNativeMethods;

namespace Valvaren.Client.Windows;

/// <summary>
/// A libvpx VP8 encoder and decoder between BGRA frames and VP8 packets. The capture pump, the
/// network thread and the UI thread (which disposes it) all reach it, so it works under one lock.
/// </summary>
internal sealed class MochaVp8VideoCodecSession : IDisposable
{
    private readonly object _gate = new();
    private readonly MochaMediaVideoSettings _settings;
    private IntPtr _decoder;
    private IntPtr _encoder;
    private IntPtr _encoderConfig;
    private IntPtr _encoderImage;
    private int _encoderWidth;
    private int _encoderHeight;
    private long _nextPresentationMs;

    public MochaVp8VideoCodecSession(MochaMediaVideoSettings settings)
    {
        if (!MochaVideoCodecSupport.IsVp8RuntimeAvailable)
        {
            throw new DllNotFoundException("The VP8 library (vpx / libvpx.so.7) could not be loaded.");
        }

        _settings = settings;
        _decoder = AllocateContext();
        if (vpx_codec_dec_init_ver(_decoder, vpx_codec_vp8_dx(), IntPtr.Zero, new CLong(0), VPX_DECODER_ABI_VERSION) != VPX_CODEC_OK)
        {
            Marshal.FreeHGlobal(_decoder);
            _decoder = IntPtr.Zero;
            throw new InvalidOperationException("The VP8 decoder could not be created.");
        }
    }

    /// <summary>
    /// Null when the packet cannot be decoded yet, for example an inter frame before any key frame.
    /// </summary>
    public MochaRawVideoFrame? DecodeFrame(byte[] frameBytes)
    {
        lock (_gate)
        {
            if (_decoder == IntPtr.Zero
                || frameBytes.Length == 0
                || vpx_codec_decode(_decoder, frameBytes, (uint)frameBytes.Length, IntPtr.Zero, new CLong(0)) != VPX_CODEC_OK)
            {
                return null;
            }

            var iterator = IntPtr.Zero;
            var imagePointer = vpx_codec_get_frame(_decoder, ref iterator);
            return imagePointer == IntPtr.Zero ? null : ConvertI420ToBgra(Marshal.PtrToStructure<vpx_image_t>(imagePointer));
        }
    }

    /// <summary>
    /// Null when the encoder produced no packet for this frame.
    /// </summary>
    public byte[]? EncodeFrame(MochaRawVideoFrame frame, bool forceKeyFrame)
    {
        lock (_gate)
        {
            if (_decoder == IntPtr.Zero)
            {
                return null;
            }

            // The camera may deliver another size than negotiated; a new encoder starts with a key
            // frame, which the receiving decoder needs for the new size anyway.
            if (_encoder == IntPtr.Zero || frame.Width != _encoderWidth || frame.Height != _encoderHeight)
            {
                DestroyEncoder();
                CreateEncoder(frame.Width, frame.Height);
            }

            WriteBgraToI420(frame, Marshal.PtrToStructure<vpx_image_t>(_encoderImage));
            var result = vpx_codec_encode(
                _encoder,
                _encoderImage,
                _nextPresentationMs,
                new CULong((uint)_settings.FrameIntervalMs),
                new CLong(forceKeyFrame ? VPX_EFLAG_FORCE_KF : 0),
                new CULong(VPX_DL_REALTIME));
            _nextPresentationMs += _settings.FrameIntervalMs;
            if (result != VPX_CODEC_OK)
            {
                throw new InvalidOperationException("VP8 encoding failed: " + Marshal.PtrToStringAnsi(vpx_codec_error(_encoder)));
            }

            using var packets = new MemoryStream();
            var iterator = IntPtr.Zero;
            IntPtr packetPointer;
            while ((packetPointer = vpx_codec_get_cx_data(_encoder, ref iterator)) != IntPtr.Zero)
            {
                var packet = Marshal.PtrToStructure<vpx_codec_cx_pkt_frame_t>(packetPointer);
                if (packet.kind == VPX_CODEC_CX_FRAME_PKT)
                {
                    var bytes = new byte[(int)packet.frame.sz];
                    Marshal.Copy(packet.frame.buf, bytes, 0, bytes.Length);
                    packets.Write(bytes);
                }
            }

            return packets.Length == 0 ? null : packets.ToArray();
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            DestroyEncoder();
            if (_decoder != IntPtr.Zero)
            {
                vpx_codec_destroy(_decoder);
                Marshal.FreeHGlobal(_decoder);
                _decoder = IntPtr.Zero;
            }
        }
    }

    private static IntPtr AllocateContext()
    {
        var size = Marshal.SizeOf<vpx_codec_ctx_t>();
        var context = Marshal.AllocHGlobal(size);
        Marshal.Copy(new byte[size], 0, context, size);
        return context;
    }

    private void CreateEncoder(int width, int height)
    {
        var iface = vpx_codec_vp8_cx();
        // libvpx keeps a pointer to the configuration, so it lives in unmanaged memory as long as
        // the encoder.
        _encoderConfig = Marshal.AllocHGlobal(Marshal.SizeOf<vpx_codec_enc_cfg_t>());
        if (vpx_codec_enc_config_default(iface, _encoderConfig, 0) != VPX_CODEC_OK)
        {
            DestroyEncoder();
            throw new InvalidOperationException("The VP8 encoder configuration could not be read.");
        }

        var config = Marshal.PtrToStructure<vpx_codec_enc_cfg_t>(_encoderConfig);
        config.g_w = (uint)width;
        config.g_h = (uint)height;
        config.g_timebase = new vpx_rational_t { num = 1, den = 1000 };
        // A call sends every frame at once over a lossy relay: no look-ahead, constant bit rate,
        // and frames that survive the loss of earlier ones.
        config.g_lag_in_frames = 0;
        config.rc_end_usage = VPX_RC_CBR;
        config.g_error_resilient = VPX_ERROR_RESILIENT_DEFAULT;
        Marshal.StructureToPtr(config, _encoderConfig, false);

        _encoder = AllocateContext();
        if (vpx_codec_enc_init_ver(_encoder, iface, _encoderConfig, new CLong(0), VPX_ENCODER_ABI_VERSION) != VPX_CODEC_OK)
        {
            Marshal.FreeHGlobal(_encoder);
            _encoder = IntPtr.Zero;
            DestroyEncoder();
            throw new InvalidOperationException("The VP8 encoder could not be created.");
        }

        _encoderImage = vpx_img_alloc(IntPtr.Zero, VPX_IMG_FMT_I420, (uint)width, (uint)height, 1);
        _encoderWidth = width;
        _encoderHeight = height;
    }

    private void DestroyEncoder()
    {
        if (_encoder != IntPtr.Zero)
        {
            vpx_codec_destroy(_encoder);
            Marshal.FreeHGlobal(_encoder);
            _encoder = IntPtr.Zero;
        }

        if (_encoderImage != IntPtr.Zero)
        {
            vpx_img_free(_encoderImage);
            _encoderImage = IntPtr.Zero;
        }

        if (_encoderConfig != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(_encoderConfig);
            _encoderConfig = IntPtr.Zero;
        }
    }

    // BT.601 studio range, the colour space VP8 assumes. Each chroma sample averages its 2x2
    // block.
    private static void WriteBgraToI420(MochaRawVideoFrame frame, vpx_image_t image)
    {
        var width = frame.Width;
        var height = frame.Height;
        var chromaWidth = (width + 1) / 2;
        var yRow = new byte[width];
        var uRow = new byte[chromaWidth];
        var vRow = new byte[chromaWidth];

        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var p = y * frame.Stride + x * 4;
                yRow[x] = (byte)(((66 * frame.Pixels[p + 2] + 129 * frame.Pixels[p + 1] + 25 * frame.Pixels[p] + 128) >> 8) + 16);
            }

            Marshal.Copy(yRow, 0, image.planes[0] + y * image.stride[0], width);
        }

        for (var cy = 0; cy < (height + 1) / 2; cy++)
        {
            for (var cx = 0; cx < chromaWidth; cx++)
            {
                int r = 0, g = 0, b = 0;
                for (var dy = 0; dy < 2; dy++)
                {
                    for (var dx = 0; dx < 2; dx++)
                    {
                        var p = Math.Min(cy * 2 + dy, height - 1) * frame.Stride + Math.Min(cx * 2 + dx, width - 1) * 4;
                        b += frame.Pixels[p];
                        g += frame.Pixels[p + 1];
                        r += frame.Pixels[p + 2];
                    }
                }

                r /= 4;
                g /= 4;
                b /= 4;
                uRow[cx] = (byte)(((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128);
                vRow[cx] = (byte)(((112 * r - 94 * g - 18 * b + 128) >> 8) + 128);
            }

            Marshal.Copy(uRow, 0, image.planes[1] + cy * image.stride[1], chromaWidth);
            Marshal.Copy(vRow, 0, image.planes[2] + cy * image.stride[2], chromaWidth);
        }
    }

    private static MochaRawVideoFrame ConvertI420ToBgra(vpx_image_t image)
    {
        var width = (int)image.d_w;
        var height = (int)image.d_h;
        var stride = width * 4;
        var pixels = new byte[stride * height];
        var yRow = new byte[width];
        var uRow = new byte[(width + 1) / 2];
        var vRow = new byte[uRow.Length];

        for (var y = 0; y < height; y++)
        {
            Marshal.Copy(image.planes[0] + y * image.stride[0], yRow, 0, yRow.Length);
            Marshal.Copy(image.planes[1] + (y / 2) * image.stride[1], uRow, 0, uRow.Length);
            Marshal.Copy(image.planes[2] + (y / 2) * image.stride[2], vRow, 0, vRow.Length);
            for (var x = 0; x < width; x++)
            {
                var c = 298 * (yRow[x] - 16);
                var d = uRow[x / 2] - 128;
                var e = vRow[x / 2] - 128;
                var p = y * stride + x * 4;
                pixels[p] = (byte)Math.Clamp((c + 516 * d + 128) >> 8, 0, 255);
                pixels[p + 1] = (byte)Math.Clamp((c - 100 * d - 208 * e + 128) >> 8, 0, 255);
                pixels[p + 2] = (byte)Math.Clamp((c + 409 * e + 128) >> 8, 0, 255);
                pixels[p + 3] = 255;
            }
        }

        return new MochaRawVideoFrame(width, height, stride, pixels);
    }
}
