/*
 * Lists legacy Video for Windows capture drivers and waveIn/waveOut audio devices for selection,
 * and shows a live camera preview inside a WinForms panel. Each video name starts as the driver
 * description, or its version string when that reads better. DirectShow friendly names then
 * improve it, then Setup API camera and image classes, then a scan of all device classes, and each
 * later source runs only while some name still looks generic. Names that stay generic become
 * "Camera" labels, and the probing variant then keeps only devices that return a JPEG frame. The
 * preview panel owns at most one capture child window, replaces it on reconnect, and keeps it
 * sized and released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Valvaren.Client.Windows;

internal static class MochaLegacyMediaDevices
{
    /// <summary>
    /// Opens each listed device and tries to grab a frame, so this is much slower than the
    /// selection variant and drops every device that fails the probe.
    /// </summary>
    public static IReadOnlyList<LegacyVideoDevice> EnumerateVideoDevices()
    {
        return EnumerateVideoDevices(probeAvailability: true);
    }

    /// <summary>
    /// Skips the capture probe, so the list holds every driver with a usable name even if it cannot
    /// deliver frames right now.
    /// </summary>
    public static IReadOnlyList<LegacyVideoDevice> EnumerateVideoDevicesForSelection()
    {
        return EnumerateVideoDevices(probeAvailability: false);
    }

    private static IReadOnlyList<LegacyVideoDevice> EnumerateVideoDevices(bool probeAvailability)
    {
        var values = new List<LegacyVideoDevice>();
        var name = new StringBuilder(128);
        var version = new StringBuilder(128);

        // Scans driver indexes 0 through 15, and a failed description lookup only skips that
        // index, so ids stay equal to the driver index and may have gaps (drivers at 0 and 2 give
        // ids 0 and 2).
        for (var index = 0; index < 16; index++)
        {
            name.Clear();
            version.Clear();
            if (!NativeMethods.capGetDriverDescription(index, name, name.Capacity, version, version.Capacity))
            {
                continue;
            }

            var displayName = ChooseInitialVideoName(name.ToString(), version.ToString());
            // A name that is blank after choosing drops the device entirely, before any
            // friendly-name or fallback pass can rename it.
            if (!string.IsNullOrWhiteSpace(displayName))
            {
                values.Add(new LegacyVideoDevice(index, displayName));
            }
        }

        // Order matters: friendly names are applied first, so a device only gets "Camera N" when
        // no source gave it a better name, and generic labels come before the probe, so N counts
        // driver positions and names the same device with or without probing.
        ApplyFriendlyVideoNames(values);
        ApplyGenericVideoFallbackLabels(values);
        if (probeAvailability)
        {
            FilterUnavailableVideoDevices(values);
        }
        return values;
    }

    public static IReadOnlyList<LegacyAudioInputDevice> EnumerateAudioInputDevices()
    {
        var values = new List<LegacyAudioInputDevice>();
        var count = NativeMethods.waveInGetNumDevs();
        // The id stored is the same index passed to waveInGetDevCaps, so it stays usable with the
        // waveIn APIs even when some indexes are skipped.
        for (uint index = 0; index < count; index++)
        {
            // A nonzero result means the capability query failed, and that device is left out
            // rather than listed without a name.
            if (NativeMethods.waveInGetDevCaps(index, out var caps, (uint)System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.WAVEINCAPS>()) != 0)
            {
                continue;
            }

            var name = caps.szPname?.Trim();
            if (!string.IsNullOrWhiteSpace(name))
            {
                values.Add(new LegacyAudioInputDevice((int)index, name));
            }
        }

        return values;
    }

    public static IReadOnlyList<LegacyAudioOutputDevice> EnumerateAudioOutputDevices()
    {
        var values = new List<LegacyAudioOutputDevice>();
        var count = NativeMethods.waveOutGetNumDevs();
        for (uint index = 0; index < count; index++)
        {
            if (NativeMethods.waveOutGetDevCaps(index, out var caps, (uint)System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.WAVEOUTCAPS>()) != 0)
            {
                continue;
            }

            var name = caps.szPname?.Trim();
            if (!string.IsNullOrWhiteSpace(name))
            {
                values.Add(new LegacyAudioOutputDevice((int)index, name));
            }
        }

        return values;
    }

    /// <summary>
    /// Each pass rewrites names through ChoosePreferredVideoName, so a name that is already
    /// specific survives unless a candidate is longer; later, costlier sources run only while at
    /// least one name still looks generic.
    /// </summary>
    private static void ApplyFriendlyVideoNames(List<LegacyVideoDevice> devices)
    {
        if (devices.Count == 0)
        {
            return;
        }

        ApplyFriendlyVideoNamesFromCandidates(devices, EnumerateDirectShowFriendlyVideoNames());
        if (devices.Any(device => LooksGenericVideoName(device.Name)))
        {
            ApplyFriendlyVideoNamesFromCandidates(devices, EnumerateSetupFriendlyVideoNames());
        }

        if (devices.Any(device => LooksGenericVideoName(device.Name)))
        {
            ApplyFriendlyVideoNamesFromCandidates(devices, EnumerateBroadSetupFriendlyVideoNames());
        }
    }

    /// <summary>
    /// The version string replaces the description only when the description is generic and the
    /// version looks like a camera name; "WDM Image Capture (Win32)" with version "USB Camera"
    /// gives "USB Camera", while version "Version 10.0" keeps the description.
    /// </summary>
    private static string ChooseInitialVideoName(string rawName, string rawVersion)
    {
        var fallbackName = rawName?.Trim() ?? string.Empty;
        var candidateName = rawVersion?.Trim() ?? string.Empty;
        if (LooksGenericVideoName(fallbackName) && LooksUsefulVideoCandidate(candidateName))
        {
            return candidateName;
        }

        return fallbackName;
    }

    /// <summary>
    /// A blank candidate never wins, a generic fallback always loses to a nonblank candidate, and
    /// otherwise the longer string wins with ties kept; "USB Camera" against "HD USB Camera" yields
    /// "HD USB Camera".
    /// </summary>
    private static string ChoosePreferredVideoName(string fallbackName, string friendlyName)
    {
        var normalizedFallback = fallbackName.Trim();
        var normalizedFriendly = friendlyName.Trim();
        if (string.IsNullOrWhiteSpace(normalizedFriendly))
        {
            return normalizedFallback;
        }

        if (string.IsNullOrWhiteSpace(normalizedFallback))
        {
            return normalizedFriendly;
        }

        if (normalizedFallback.Contains("WDM Image Capture", StringComparison.OrdinalIgnoreCase) ||
            normalizedFallback.Contains("Video Capture", StringComparison.OrdinalIgnoreCase) ||
            normalizedFallback.Contains("Win32", StringComparison.OrdinalIgnoreCase))
        {
            return normalizedFriendly;
        }

        return normalizedFriendly.Length > normalizedFallback.Length
            ? normalizedFriendly
            : normalizedFallback;
    }

    /// <summary>
    /// Blank counts as generic, so unnamed devices are always treated as needing a better name and
    /// later receive a "Camera" label.
    /// </summary>
    private static bool LooksGenericVideoName(string name)
    {
        var trimmed = name.Trim();
        return string.IsNullOrWhiteSpace(trimmed) ||
               trimmed.Contains("WDM Image Capture", StringComparison.OrdinalIgnoreCase) ||
               trimmed.Contains("Video Capture", StringComparison.OrdinalIgnoreCase) ||
               trimmed.Contains("Win32", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Besides not being generic or a "Version..." string, the candidate must contain a camera-like
    /// keyword, so arbitrary version text never becomes a device name.
    /// </summary>
    private static bool LooksUsefulVideoCandidate(string name)
    {
        var trimmed = name.Trim();
        if (string.IsNullOrWhiteSpace(trimmed) || LooksGenericVideoName(trimmed))
        {
            return false;
        }

        if (trimmed.StartsWith("Version", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return LooksLikeCameraDevice(trimmed);
    }

    /// <summary>
    /// Rebuilds every device record and replaces the list contents in place, so the caller's list
    /// sees the new names without a return value.
    /// </summary>
    private static void ApplyFriendlyVideoNamesFromCandidates(List<LegacyVideoDevice> devices, IReadOnlyList<string> candidateNames)
    {
        if (devices.Count == 0 || candidateNames.Count == 0)
        {
            return;
        }

        var resolved = new List<LegacyVideoDevice>(devices.Count);
        for (var index = 0; index < devices.Count; index++)
        {
            var current = devices[index];
            // Pairing is by position only: a single device takes the first nonblank candidate, a
            // single candidate is offered to every device, and otherwise device i takes candidate
            // i; with two devices and three candidates the third candidate is ignored, and devices
            // past the end get an empty candidate and keep their name.
            var candidate =
                devices.Count == 1
                    ? candidateNames.FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)) ?? string.Empty
                    : candidateNames.Count == 1
                        ? candidateNames[0]
                        : index < candidateNames.Count
                            ? candidateNames[index]
                        : string.Empty;
            var preferredName = ChoosePreferredVideoName(current.Name, candidate);
            resolved.Add(new LegacyVideoDevice(current.Id, preferredName));
        }

        devices.Clear();
        devices.AddRange(resolved);
    }

    private static void ApplyGenericVideoFallbackLabels(List<LegacyVideoDevice> devices)
    {
        if (devices.Count == 0)
        {
            return;
        }

        var resolved = new List<LegacyVideoDevice>(devices.Count);
        for (var index = 0; index < devices.Count; index++)
        {
            var current = devices[index];
            // The number is the position in the list, not the driver id; with three devices where
            // only the second is generic it becomes "Camera 2", and a lone generic device becomes
            // plain "Camera".
            var preferredName =
                LooksGenericVideoName(current.Name)
                    ? (devices.Count == 1 ? "Camera" : $"Camera {index + 1}")
                    : current.Name;
            resolved.Add(new LegacyVideoDevice(current.Id, preferredName));
        }

        devices.Clear();
        devices.AddRange(resolved);
    }

    private static void FilterUnavailableVideoDevices(List<LegacyVideoDevice> devices)
    {
        if (devices.Count == 0)
        {
            return;
        }

        var resolved = new List<LegacyVideoDevice>(devices.Count);
        // Probes run one after another on the calling thread and the surviving devices keep their
        // original order.
        foreach (var device in devices)
        {
            if (CanCaptureVideoFromDevice(device.Id))
            {
                resolved.Add(device);
            }
        }

        devices.Clear();
        devices.AddRange(resolved);
    }

    /// <summary>
    /// Connects at a tiny frame size and polls up to eight times 120 ms apart, so a device that
    /// never produces a frame costs about one second; any exception is treated as unavailable.
    /// </summary>
    private static bool CanCaptureVideoFromDevice(int deviceId)
    {
        try
        {
            using var capture = new MochaCameraFrameCapture();
            if (!capture.ConnectDevice(deviceId, 64, 48, 66))
            {
                return false;
            }

            for (var attempt = 0; attempt < 8; attempt++)
            {
                Thread.Sleep(120);
                var frame = capture.CaptureJpegFrame(64, 48, 20L);
                if (frame != null && frame.Length > 0)
                {
                    return true;
                }
            }
        }
        catch
        {
        }

        return false;
    }

    private static List<string> EnumerateDirectShowFriendlyVideoNames()
    {
        var names = new List<string>();
        try
        {
            var enumerator = (ICreateDevEnum)new CreateDevEnum();
            var videoCategory = NativeMethods.CLSID_VideoInputDeviceCategory;
            // Any nonzero HRESULT, success codes included, ends the scan with an empty list,
            // because the moniker enumerator is then not used.
            var hr = enumerator.CreateClassEnumerator(ref videoCategory, out var monikerEnum, 0);
            if (hr != 0 || monikerEnum == null)
            {
                return names;
            }

            try
            {
                var fetched = new System.Runtime.InteropServices.ComTypes.IMoniker[1];
                // Next returns zero only when it fetched a moniker, so the loop ends at the first
                // shortfall or error.
                while (monikerEnum.Next(1, fetched, IntPtr.Zero) == 0)
                {
                    object bagObject = null;

                    try
                    {
                        var propertyBagGuid = typeof(IPropertyBag).GUID;
                        fetched[0].BindToStorage(null, null, ref propertyBagGuid, out bagObject);
                        if (bagObject is not IPropertyBag propertyBag)
                        {
                            continue;
                        }

                        var friendlyName = string.Empty;
                        // If reading FriendlyName throws, Description is tried; if that throws
                        // too, the outer catch skips this moniker.
                        try
                        {
                            friendlyName = ReadPropertyBagString(propertyBag, "FriendlyName");
                        }
                        catch
                        {
                            friendlyName = ReadPropertyBagString(propertyBag, "Description");
                        }

                        if (!string.IsNullOrWhiteSpace(friendlyName))
                        {
                            names.Add(friendlyName.Trim());
                        }
                    }
                    catch
                    {
                    }
                    finally
                    {
                        // Runs on every iteration, including the continue path, and clears the
                        // array slot so a later iteration never releases a stale moniker.
                        if (bagObject != null)
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(bagObject);
                        }

                        if (fetched[0] != null)
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(fetched[0]);
                            fetched[0] = null!;
                        }
                    }
                }
            }
            finally
            {
                // The enumerators are released even after an exception, and the outer catch then
                // returns whatever names were collected before the failure.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(monikerEnum);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(enumerator);
            }
        }
        catch
        {
        }

        return names;
    }

    private static List<string> EnumerateSetupFriendlyVideoNames()
    {
        var names = new List<string>();
        AppendSetupDeviceNames(names, NativeMethods.GUID_DEVCLASS_CAMERA);
        AppendSetupDeviceNames(names, NativeMethods.GUID_DEVCLASS_IMAGE);
        // Removes blanks and case-insensitive duplicates while keeping first-seen order, which the
        // positional candidate matching relies on.
        return names.Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static List<string> EnumerateBroadSetupFriendlyVideoNames()
    {
        var names = new List<string>();
        // Scanning every class would pick up unrelated hardware, so only names with a camera-like
        // keyword are kept.
        AppendSetupDeviceNames(names, null, requireCameraLikeName: true);
        return names.Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static void AppendSetupDeviceNames(List<string> names, Guid classGuid)
    {
        AppendSetupDeviceNames(names, classGuid, requireCameraLikeName: false);
    }

    private static void AppendSetupDeviceNames(List<string> names, Guid? classGuid, bool requireCameraLikeName)
    {
        IntPtr deviceInfoSet;
        if (classGuid.HasValue)
        {
            var guid = classGuid.Value;
            deviceInfoSet = NativeMethods.SetupDiGetClassDevs(ref guid, IntPtr.Zero, IntPtr.Zero, NativeMethods.DIGCF_PRESENT);
        }
        else
        {
            // No class GUID with DIGCF_ALLCLASSES enumerates every present device class.
            deviceInfoSet = NativeMethods.SetupDiGetClassDevsAll(IntPtr.Zero, null, IntPtr.Zero, NativeMethods.DIGCF_PRESENT | NativeMethods.DIGCF_ALLCLASSES);
        }

        if (deviceInfoSet == NativeMethods.INVALID_HANDLE_VALUE)
        {
            return;
        }

        try
        {
            // cbSize must be set before SetupDiEnumDeviceInfo will fill the structure.
            var deviceInfo = new NativeMethods.SP_DEVINFO_DATA
            {
                cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.SP_DEVINFO_DATA>(),
            };

            // SetupDiEnumDeviceInfo returns false once the index passes the last device, which
            // ends the loop.
            for (uint index = 0; NativeMethods.SetupDiEnumDeviceInfo(deviceInfoSet, index, ref deviceInfo); index++)
            {
                var friendlyName = GetSetupDevicePropertyString(deviceInfoSet, ref deviceInfo, NativeMethods.SPDRP_FRIENDLYNAME);
                if (string.IsNullOrWhiteSpace(friendlyName))
                {
                    friendlyName = GetSetupDevicePropertyString(deviceInfoSet, ref deviceInfo, NativeMethods.SPDRP_DEVICEDESC);
                }

                // Names mentioning scanners or fax devices are skipped even in the camera and
                // image classes.
                if (string.IsNullOrWhiteSpace(friendlyName) || LooksLikeNonCameraDevice(friendlyName))
                {
                    continue;
                }

                if (requireCameraLikeName && !LooksLikeCameraDevice(friendlyName))
                {
                    continue;
                }

                names.Add(friendlyName.Trim());
            }
        }
        catch
        {
        }
        finally
        {
            // Destroys the device list even when enumeration threw, since the catch above swallows
            // the error.
            NativeMethods.SetupDiDestroyDeviceInfoList(deviceInfoSet);
        }
    }

    private static bool LooksLikeNonCameraDevice(string displayName)
    {
        return displayName.Contains("scanner", StringComparison.OrdinalIgnoreCase) ||
               displayName.Contains("fax", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Plain substring checks; "capture" also matches generic driver names, so callers test for
    /// generic names separately.
    /// </summary>
    private static bool LooksLikeCameraDevice(string displayName)
    {
        var trimmed = displayName.Trim();
        return trimmed.Contains("camera", StringComparison.OrdinalIgnoreCase) ||
               trimmed.Contains("webcam", StringComparison.OrdinalIgnoreCase) ||
               trimmed.Contains("capture", StringComparison.OrdinalIgnoreCase) ||
               trimmed.Contains("logitech", StringComparison.OrdinalIgnoreCase) ||
               trimmed.Contains("hd pro", StringComparison.OrdinalIgnoreCase) ||
               trimmed.Contains("brio", StringComparison.OrdinalIgnoreCase) ||
               trimmed.Contains("c920", StringComparison.OrdinalIgnoreCase) ||
               trimmed.Contains("c922", StringComparison.OrdinalIgnoreCase) ||
               trimmed.Contains("streamcam", StringComparison.OrdinalIgnoreCase) ||
               trimmed.Contains("usb video", StringComparison.OrdinalIgnoreCase);
    }

    private static string GetSetupDevicePropertyString(IntPtr deviceInfoSet, ref NativeMethods.SP_DEVINFO_DATA deviceInfoData, uint property)
    {
        // Holds up to 512 UTF-16 characters; a longer value makes the call fail and the property
        // reads as empty.
        var buffer = new byte[1024];
        if (!NativeMethods.SetupDiGetDeviceRegistryProperty(
                deviceInfoSet,
                ref deviceInfoData,
                property,
                out _,
                buffer,
                (uint)buffer.Length,
                out var requiredSize) || requiredSize == 0)
        {
            return string.Empty;
        }

        // requiredSize is in bytes and includes the terminator, so two bytes or fewer mean the
        // value holds nothing but a null character.
        var byteCount = (int)Math.Min(requiredSize, (uint)buffer.Length);
        if (byteCount <= 2)
        {
            return string.Empty;
        }

        var text = Encoding.Unicode.GetString(buffer, 0, byteCount);
        // Text is cut at the first null, so only the first string of a multi-string value is
        // returned.
        var terminatorIndex = text.IndexOf('\0');
        return (terminatorIndex >= 0 ? text[..terminatorIndex] : text).Trim();
    }

    private static string ReadPropertyBagString(IPropertyBag propertyBag, string propertyName)
    {
        // Read reports failure only by its HRESULT; throwing here lets the caller fall back.
        System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(propertyBag.Read(propertyName, out var value, IntPtr.Zero));
        // A null variant yields an empty string rather than null, which the caller's blank check
        // relies on.
        return value?.ToString()?.Trim() ?? string.Empty;
    }
}

/// <summary>
/// Video is drawn by the capture driver into its own child window; the panel only parents, sizes
/// and tears down that window.
/// </summary>
internal sealed class MochaCameraPreviewPanel : System.Windows.Forms.Panel
{
    private IntPtr _captureHandle = IntPtr.Zero;

    public bool ConnectDevice(int deviceId)
    {
        // Disconnecting first keeps at most one capture window, and a child window needs the
        // panel's handle as parent, so this returns false before the handle exists.
        Disconnect();
        if (!IsHandleCreated)
        {
            return false;
        }

        _captureHandle = NativeMethods.capCreateCaptureWindow(
            "MochaCapturePreview",
            NativeMethods.WS_CHILD | NativeMethods.WS_VISIBLE,
            0,
            0,
            Math.Max(Width, 1),
            Math.Max(Height, 1),
            Handle,
            0);
        if (_captureHandle == IntPtr.Zero)
        {
            return false;
        }

        // A zero reply means the driver did not connect, and the window is destroyed at once so no
        // dead child window stays inside the panel.
        if (NativeMethods.SendMessage(_captureHandle, NativeMethods.WM_CAP_DRIVER_CONNECT, deviceId, IntPtr.Zero) == IntPtr.Zero)
        {
            NativeMethods.DestroyWindow(_captureHandle);
            _captureHandle = IntPtr.Zero;
            return false;
        }

        // Turns scaling on so the image fills the window, sets a 30 ms preview interval, then
        // starts preview before sizing the window to the panel.
        NativeMethods.SendMessage(_captureHandle, NativeMethods.WM_CAP_SET_SCALE, 1, IntPtr.Zero);
        NativeMethods.SendMessage(_captureHandle, NativeMethods.WM_CAP_SET_PREVIEWRATE, 30, IntPtr.Zero);
        NativeMethods.SendMessage(_captureHandle, NativeMethods.WM_CAP_SET_PREVIEW, 1, IntPtr.Zero);
        LayoutCaptureWindow();
        return true;
    }

    public void Disconnect()
    {
        if (_captureHandle == IntPtr.Zero)
        {
            return;
        }

        // Preview is stopped before the driver disconnects and the window is destroyed; zeroing
        // the handle makes a second call return immediately.
        NativeMethods.SendMessage(_captureHandle, NativeMethods.WM_CAP_SET_PREVIEW, IntPtr.Zero, IntPtr.Zero);
        NativeMethods.SendMessage(_captureHandle, NativeMethods.WM_CAP_DRIVER_DISCONNECT, IntPtr.Zero, IntPtr.Zero);
        NativeMethods.DestroyWindow(_captureHandle);
        _captureHandle = IntPtr.Zero;
    }

    protected override void OnResize(EventArgs eventArgs)
    {
        base.OnResize(eventArgs);
        LayoutCaptureWindow();
    }

    protected override void Dispose(bool disposing)
    {
        // Runs for both the disposing and finalizer paths so the native capture window is not left
        // behind.
        Disconnect();
        base.Dispose(disposing);
    }

    private void LayoutCaptureWindow()
    {
        if (_captureHandle == IntPtr.Zero)
        {
            return;
        }

        // Math.Max keeps the child window at least 1x1 when the panel collapses to zero width or
        // height.
        NativeMethods.MoveWindow(_captureHandle, 0, 0, Math.Max(Width, 1), Math.Max(Height, 1), true);
    }
}
