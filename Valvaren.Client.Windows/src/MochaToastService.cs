/*
 * Shows notification toasts stacked in the bottom-right corner of the desktop work area, and can
 * play a sound for each toast kind. Show starts any sound on a pool task, then on the UI
 * dispatcher builds a toast window, adds it under a lock to a shared list and hooks its load,
 * size, layout and close events. Each of those events queues a reposition pass, which stacks the
 * live toasts upward from the bottom margin. The newest toast sits at the bottom. Closing a toast
 * unhooks its handlers and removes it from the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Media;
using System.Threading.Tasks;

namespace Valvaren.Client.Windows;

internal static class MochaToastService
{
    /// <summary>
    /// Every read and write of ActiveToasts takes this lock.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly List<MochaToastWindow> ActiveToasts = [];
    private const double ScreenMargin = 10;
    private const double ToastGap = 8;

    public static void Show(
        MochaToastKind kind,
        string bodyText,
        bool playSound,
        bool showWindow = true,
        Action? openAction = null,
        IReadOnlyList<MochaToastAction>? actions = null,
        TimeSpan? autoCloseInterval = null)
    {
        // Blank text shows no window and plays no sound.
        if (string.IsNullOrWhiteSpace(bodyText))
        {
            return;
        }

        if (playSound)
        {
            PlaySound(kind);
        }

        // The sound has already played, so turning off the window or having no WPF application
        // only skips the visual toast.
        if (!showWindow || Application.Current is null)
        {
            return;
        }

        // The window is built on the dispatcher so Show can be called from any thread, and the
        // caller does not wait for it.
        _ = Application.Current.Dispatcher.BeginInvoke(() =>
        {
            var window = new MochaToastWindow(
                bodyText,
                GetToastIcon(kind),
                MochaClientAssetCatalog.TryGetPassportSilhouetteImage(),
                openAction,
                actions,
                autoCloseInterval);
            window.Loaded += ToastWindowChanged;
            window.SizeChanged += ToastWindowChanged;
            window.LayoutChanged += ToastWindowChanged;
            window.Closed += ToastClosed;

            lock (Gate)
            {
                ActiveToasts.Add(window);
            }

            window.Show();
            RepositionToasts();
        });
    }

    private static void ToastWindowChanged(object? sender, EventArgs e)
    {
        RepositionToasts();
    }

    private static void ToastClosed(object? sender, EventArgs e)
    {
        if (sender is not MochaToastWindow window)
        {
            return;
        }

        // Unhooking stops late events from a closed window from queuing more reposition passes.
        window.Loaded -= ToastWindowChanged;
        window.SizeChanged -= ToastWindowChanged;
        window.LayoutChanged -= ToastWindowChanged;
        window.Closed -= ToastClosed;

        lock (Gate)
        {
            _ = ActiveToasts.Remove(window);
        }

        RepositionToasts();
    }

    private static void RepositionToasts()
    {
        if (Application.Current is null)
        {
            return;
        }

        _ = Application.Current.Dispatcher.BeginInvoke(() =>
        {
            List<MochaToastWindow> windows;
            lock (Gate)
            {
                // The snapshot lets layout run without holding the lock, and closing or unloaded
                // toasts take no slot, so the gap they leave closes right away.
                windows = [.. ActiveToasts.Where(window =>
                    window.IsLoaded &&
                    !window.IsClosing)];
            }

            if (windows.Count == 0)
            {
                return;
            }

            var workArea = SystemParameters.WorkArea;
            var nextBottom = workArea.Bottom - ScreenMargin;
            // Each pass goes from the newest toast upward, with a ToastGap between toasts; for
            // example, with a work-area bottom of 1040 and heights 80 and 116, the newest gets y
            // 950 and the older one gets 942 minus 116, which is 826.
            for (var index = windows.Count - 1; index >= 0; index--)
            {
                var window = windows[index];
                // Before the first layout, the actual size is zero, so the declared size is used,
                // and an unset (NaN) height falls back to 116.
                var width = window.ActualWidth > 0 ? window.ActualWidth : window.Width;
                var height = window.ActualHeight > 0
                    ? window.ActualHeight
                    : (double.IsNaN(window.Height) ? 116 : window.Height);
                var x = workArea.Right - width - ScreenMargin;
                var y = nextBottom - height;
                window.UpdateScreenPosition(x, y, !window.HasAnimatedIn);
                nextBottom = y - ToastGap;
            }
        });
    }

    private static ImageSource? GetToastIcon(MochaToastKind kind)
    {
        return kind switch
        {
            MochaToastKind.Offline => MochaClientAssetCatalog.TryGetStatusImage("FLN", connected: false),
            MochaToastKind.Alert => MochaClientAssetCatalog.TryGetPassportLogoImage() ?? MochaClientAssetCatalog.TryGetStatusImage("NLN", isDarkTheme: true),
            _ => MochaClientAssetCatalog.TryGetStatusImage("NLN", isDarkTheme: true)
        };
    }

    private static void PlaySound(MochaToastKind kind)
    {
        var soundPath = MochaWindowsSoundEvents.ResolveSoundPath(kind);
        if (string.IsNullOrWhiteSpace(soundPath))
        {
            return;
        }

        // Loading and synchronous playback happen on a pool thread so neither blocks the caller.
        _ = Task.Run(() =>
        {
            try
            {
                using var player = new SoundPlayer(soundPath);
                player.Load();
                player.PlaySync();
            }
            catch
            {
                // Ignore audio errors and keep the toast visible.
            }
        });
    }
}
