using System.Runtime.InteropServices;

namespace Valvaren.Client.Windows;

/// <summary>
/// libvpx imports and structures as declared in vpx_codec.h, vpx_encoder.h, vpx_decoder.h and
/// vpx_image.h of libvpx 1.12; C long is CLong because it is 32-bit on Windows.
/// </summary>
internal static class MochaVpxNativeMethods
{
    // VPX_IMAGE_ABI_VERSION 5 + 4 = VPX_CODEC_ABI_VERSION 9; the encoder adds 15 and the external
    // rate control ABI 1, the decoder adds 3.
    internal const int VPX_ENCODER_ABI_VERSION = 25;
    internal const int VPX_DECODER_ABI_VERSION = 12;
    internal const int VPX_CODEC_OK = 0;
    internal const int VPX_IMG_FMT_I420 = 0x102;
    internal const int VPX_CODEC_CX_FRAME_PKT = 0;
    internal const int VPX_RC_CBR = 1;
    internal const uint VPX_ERROR_RESILIENT_DEFAULT = 0x1;
    internal const int VPX_EFLAG_FORCE_KF = 1;
    internal const uint VPX_DL_REALTIME = 1;

    internal static bool IsLoaded => MochaNativeCodecLibraries.IsAvailable(MochaNativeCodecLibraries.Vpx);

    [StructLayout(LayoutKind.Sequential)]
    internal struct vpx_codec_ctx_t
    {
        public IntPtr name;
        public IntPtr iface;
        public int err;
        public IntPtr err_detail;
        public CLong init_flags;
        public IntPtr config;
        public IntPtr priv;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct vpx_rational_t
    {
        public int num;
        public int den;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct vpx_fixed_buf_t
    {
        public IntPtr buf;
        public nuint sz;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct vpx_codec_enc_cfg_t
    {
        public uint g_usage;
        public uint g_threads;
        public uint g_profile;
        public uint g_w;
        public uint g_h;
        public int g_bit_depth;
        public uint g_input_bit_depth;
        public vpx_rational_t g_timebase;
        public uint g_error_resilient;
        public int g_pass;
        public uint g_lag_in_frames;
        public uint rc_dropframe_thresh;
        public uint rc_resize_allowed;
        public uint rc_scaled_width;
        public uint rc_scaled_height;
        public uint rc_resize_up_thresh;
        public uint rc_resize_down_thresh;
        public int rc_end_usage;
        public vpx_fixed_buf_t rc_twopass_stats_in;
        public vpx_fixed_buf_t rc_firstpass_mb_stats_in;
        public uint rc_target_bitrate;
        public uint rc_min_quantizer;
        public uint rc_max_quantizer;
        public uint rc_undershoot_pct;
        public uint rc_overshoot_pct;
        public uint rc_buf_sz;
        public uint rc_buf_initial_sz;
        public uint rc_buf_optimal_sz;
        public uint rc_2pass_vbr_bias_pct;
        public uint rc_2pass_vbr_minsection_pct;
        public uint rc_2pass_vbr_maxsection_pct;
        public uint rc_2pass_vbr_corpus_complexity;
        public int kf_mode;
        public uint kf_min_dist;
        public uint kf_max_dist;
        public uint ss_number_layers;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)] public int[] ss_enable_auto_alt_ref;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)] public uint[] ss_target_bitrate;
        public uint ts_number_layers;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)] public uint[] ts_target_bitrate;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)] public uint[] ts_rate_decimator;
        public uint ts_periodicity;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public uint[] ts_layer_id;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)] public uint[] layer_target_bitrate;
        public int temporal_layering_mode;
        public int use_vizier_rc_params;

        // The 15 vpx_rational_t factors from active_wq_factor to rd_mult_key_qp_fac.
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 15)] public vpx_rational_t[] vizier_factors;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct vpx_image_t
    {
        public int fmt;
        public int cs;
        public int range;
        public uint w;
        public uint h;
        public uint bit_depth;
        public uint d_w;
        public uint d_h;
        public uint r_w;
        public uint r_h;
        public uint x_chroma_shift;
        public uint y_chroma_shift;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public IntPtr[] planes;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public int[] stride;
        public int bps;
        public IntPtr user_priv;
        public IntPtr img_data;
        public int img_data_owner;
        public int self_allocd;
        public IntPtr fb_priv;
    }

    /// <summary>
    /// The head of vpx_codec_cx_pkt_t: the kind, then the frame member of the data union, which is
    /// nested so that it starts at the union's 8-byte alignment on 32-bit Windows too.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct vpx_codec_cx_pkt_frame_t
    {
        public int kind;
        public vpx_codec_cx_pkt_frame_data_t frame;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct vpx_codec_cx_pkt_frame_data_t
    {
        public IntPtr buf;
        public nuint sz;
        public long pts;
        public CULong duration;
        public uint flags;
    }

    [DllImport(MochaNativeCodecLibraries.Vpx, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr vpx_codec_vp8_cx();

    [DllImport(MochaNativeCodecLibraries.Vpx, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr vpx_codec_vp8_dx();

    [DllImport(MochaNativeCodecLibraries.Vpx, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int vpx_codec_enc_config_default(IntPtr iface, IntPtr cfg, uint usage);

    [DllImport(MochaNativeCodecLibraries.Vpx, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int vpx_codec_enc_init_ver(IntPtr ctx, IntPtr iface, IntPtr cfg, CLong flags, int ver);

    [DllImport(MochaNativeCodecLibraries.Vpx, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int vpx_codec_dec_init_ver(IntPtr ctx, IntPtr iface, IntPtr cfg, CLong flags, int ver);

    [DllImport(MochaNativeCodecLibraries.Vpx, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int vpx_codec_encode(IntPtr ctx, IntPtr img, long pts, CULong duration, CLong flags, CULong deadline);

    [DllImport(MochaNativeCodecLibraries.Vpx, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr vpx_codec_get_cx_data(IntPtr ctx, ref IntPtr iter);

    [DllImport(MochaNativeCodecLibraries.Vpx, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int vpx_codec_decode(IntPtr ctx, byte[] data, uint dataSize, IntPtr userPriv, CLong deadline);

    [DllImport(MochaNativeCodecLibraries.Vpx, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr vpx_codec_get_frame(IntPtr ctx, ref IntPtr iter);

    [DllImport(MochaNativeCodecLibraries.Vpx, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int vpx_codec_destroy(IntPtr ctx);

    [DllImport(MochaNativeCodecLibraries.Vpx, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr vpx_img_alloc(IntPtr img, int fmt, uint width, uint height, uint align);

    [DllImport(MochaNativeCodecLibraries.Vpx, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void vpx_img_free(IntPtr img);

    [DllImport(MochaNativeCodecLibraries.Vpx, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr vpx_codec_error(IntPtr ctx);
}
