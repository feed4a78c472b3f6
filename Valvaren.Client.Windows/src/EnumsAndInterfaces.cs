/*
 * Shared declarations for the Windows client: a chat transcript tone enum, COM interop interfaces
 * for the system device enumerator and property bags, internal contracts for camera frame capture
 * and voice codec sessions, constants for the contact list file association and the legacy audio
 * format, and enums for toast and codec kinds.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Valvaren.Client.Windows;

public enum ChatTranscriptTone
{
    Normal,
    Info,
    Pending,
    Error
}

[ComImport]
[Guid("29840822-5B84-11D0-BD3B-00A0C911CE86")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ICreateDevEnum
{
    /// <summary>
    /// PreserveSig keeps the HRESULT as the int return value, so a failure is not turned into an
    /// exception and callers must check the result themselves.
    /// </summary>
    [PreserveSig]
    int CreateClassEnumerator(ref Guid type, out IEnumMoniker enumerator, int flags);
}

internal interface IMochaCameraFrameSource : IDisposable
{
    bool IsConnected { get; }

    int CaptureWidth { get; }

    int CaptureHeight { get; }

    int PreviewRateMs { get; }

    /// <summary>
    /// The defaults ask for a 160x120 capture with a 66 ms preview interval, which is about 15
    /// frames per second (1000 / 66 ≈ 15.2).
    /// </summary>
    bool ConnectDevice(int deviceId, int width = 160, int height = 120, int previewRateMs = 66);

    byte[] CaptureJpegFrame(int maxWidth, int maxHeight, long quality = 40L);

    MochaRawVideoFrame CaptureBgraFrame(int maxWidth, int maxHeight);

    string DebugStatus { get; }

    void Disconnect();
}

internal interface IMochaVoiceCodecSession : IDisposable
{
    MochaMediaAudioSettings Settings { get; }

    byte[] EncodeAudioFrame(byte[] pcmFrameBytes);

    byte[] DecodeAudioFrame(byte[] packetBytes);

    byte[] DecodeMissingAudioFrame();
}

[ComImport]
[Guid("55272A00-42CB-11CE-8135-00AA004BB851")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPropertyBag
{
    /// <summary>
    /// UnmanagedType.Struct on an object marshals the value as a VARIANT; the error log is passed
    /// as a raw pointer, so zero can be given when no log is wanted.
    /// </summary>
    [PreserveSig]
    int Read([MarshalAs(UnmanagedType.LPWStr)] string propertyName, [MarshalAs(UnmanagedType.Struct)] out object value, nint errorLog);

    [PreserveSig]
    int Write([MarshalAs(UnmanagedType.LPWStr)] string propertyName, [MarshalAs(UnmanagedType.Struct)] ref object value);
}

internal static class MochaContactListAssociation
{
    internal const string Extension = ".mcl";
    internal const string ProgId = "MochaMessenger.ContactList";
    internal const string FileTypeDescription = "Mocha Contact List";
    internal const string IconRelativePath = "Assets\\MochaContactList.ico";
}

internal static class MochaLegacyMediaFormat
{
    /// <summary>
    /// With one channel of 16-bit samples at 11025 Hz, a second of audio is 11025 × 1 × 2 = 22050
    /// bytes.
    /// </summary>
    public const uint SampleRate = 11025u;
    public const ushort Channels = 1;
    public const ushort BitsPerSample = 16;
}

internal enum MochaToastKind
{
    Online,
    Message,
    Offline,
    Alert
}

internal enum MochaVideoCodecKind
{
    JpegFrame,
    Vp8
}

internal enum MochaVoiceCodecKind
{
    Pcm16,
    Opus
}
