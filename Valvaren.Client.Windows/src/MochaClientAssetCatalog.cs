/*
 * Finds client image and sound files by relative path, looking first under Assets beside the
 * executable and then under an Assets folder three directories up. Images load either as frozen
 * WPF images cached per path or as square GDI+ bitmaps drawn at the requested size. Status icons
 * are picked by mapping a presence code and connection flags to a file name, then trying several
 * folders in turn. The loaders return null when a file is missing or fails to decode.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Valvaren.Client.Windows;

internal static class MochaClientAssetCatalog
{
    /// <summary>
    /// The key is the relative path with slashes normalised and case ignored. A null result is
    /// cached as well, so a missing or broken file is not retried until the process restarts.
    /// </summary>
    private static readonly ConcurrentDictionary<string, BitmapImage?> ImageCache = new(StringComparer.OrdinalIgnoreCase);

    private static readonly string OutputAssetRoot = Path.Combine(AppContext.BaseDirectory, "Assets");
    /// <summary>
    /// This root is searched only when the file is not under OutputAssetRoot.
    /// </summary>
    private static readonly string SourceAssetRoot = Path.GetFullPath(Path.Combine(
        AppContext.BaseDirectory,
        "..",
        "..",
        "..",
        "Assets"));

    public static ImageSource? TryGetClientMarkImage()
        => TryLoadBitmapImage("MochaClientMark.png");

    public static ImageSource? TryGetClientLogoImage()
        => TryLoadBitmapImage("MochaClientLogo.png");

    /// <summary>
    /// Falls back from the client mark to the online status icon and then to the passport logo.
    /// </summary>
    public static ImageSource? TryGetApplicationIconImage()
        => TryGetClientMarkImage() ??
           TryGetStatusImage("NLN", connected: true) ??
           TryGetPassportLogoImage();

    public static ImageSource? TryGetPassportLogoImage()
        => TryLoadBitmapImage("MochaPassportLogo.png");

    public static ImageSource? TryGetPassportSilhouetteImage()
        => TryLoadBitmapImage("MochaPassportSilhouette.png");

    /// <summary>
    /// On a dark background the light variant under StatusDark is tried first.
    /// </summary>
    public static ImageSource? TryGetStatusImage(string statusCode, bool connected = true, bool signingOut = false, bool blocked = false, bool isDarkTheme = false)
    {
        var fileName = GetStatusAssetFileName(statusCode, connected, signingOut, blocked);
        // After the optional dark folder, StatusHighRes is tried and then Status. For example,
        // "AWY" on a dark theme tries StatusDark/away.png, then StatusHighRes/away.png, then
        // Status/away.png.
        return (isDarkTheme ? TryLoadBitmapImage(Path.Combine("StatusDark", fileName)) : null) ??
               TryLoadBitmapImage(Path.Combine("StatusHighRes", fileName)) ??
               TryLoadBitmapImage(Path.Combine("Status", fileName));
    }

    public static string? TryGetSoundAssetPath(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return null;
        }

        // Returns a full path rather than loading the sound, or null when neither asset root has
        // the file.
        return TryResolveAssetPath(Path.Combine("Sounds", fileName));
    }

    /// <summary>
    /// Tries the tray PNG, then the ICO, then the client mark. The result is a new uncached bitmap
    /// that the caller must dispose.
    /// </summary>
    public static System.Drawing.Bitmap? TryLoadTrayBaseBitmap(int size)
        => TryLoadDrawingBitmap(
            TryResolveAssetPath("MochaTrayBase.png") ??
            TryResolveAssetPath("MochaTrayBase.ico") ??
            TryResolveAssetPath("MochaClientMark.png"),
            size);

    /// <summary>
    /// Unlike TryGetStatusImage, this uses only the Status folder and never selects the blocked
    /// icon.
    /// </summary>
    public static System.Drawing.Bitmap? TryLoadStatusBitmap(string statusCode, bool connected, bool signingOut, int size)
        => TryLoadDrawingBitmap(
            TryResolveAssetPath(Path.Combine("Status", GetStatusAssetFileName(statusCode, connected, signingOut))),
            size);

    private static BitmapImage? TryLoadBitmapImage(string relativePath)
    {
        // Backslashes become forward slashes so that Status\x.png and Status/x.png share one
        // entry, while the unmodified path is still the one that gets resolved.
        var cacheKey = relativePath.Replace('\\', '/');

        // The path is passed as factory state, so the static lambda captures nothing.
        return ImageCache.GetOrAdd(cacheKey, static (_, relativeAssetPath) =>
        {
            var path = TryResolveAssetPath(relativeAssetPath);
            if (path is null)
            {
                return null;
            }

            try
            {
                using var stream = File.OpenRead(path);
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the stream can be closed
                // afterwards. Freeze lets the cached image be used from any thread.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch
            {
                return null;
            }
        }, relativePath);
    }

    private static System.Drawing.Bitmap? TryLoadDrawingBitmap(string? assetPath, int size)
    {
        if (string.IsNullOrWhiteSpace(assetPath) || !File.Exists(assetPath))
        {
            return null;
        }

        try
        {
            using var stream = File.OpenRead(assetPath);
            // Image.FromStream needs its stream to stay open while the image is used, so both stay
            // in using blocks until drawing is finished.
            using var source = System.Drawing.Image.FromStream(stream, false, false);
            // The source is stretched to fill size by size over a transparent background, ignoring
            // its aspect ratio.
            var bitmap = new System.Drawing.Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using var graphics = System.Drawing.Graphics.FromImage(bitmap);
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphics.Clear(System.Drawing.Color.Transparent);
            graphics.DrawImage(source, new System.Drawing.Rectangle(0, 0, size, size));
            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    private static string? TryResolveAssetPath(string relativePath)
    {
        // When both roots have the file, the output folder wins.
        var outputPath = Path.Combine(OutputAssetRoot, relativePath);
        if (File.Exists(outputPath))
        {
            return outputPath;
        }

        var sourcePath = Path.Combine(SourceAssetRoot, relativePath);
        return File.Exists(sourcePath) ? sourcePath : null;
    }

    /// <summary>
    /// blocked, then signingOut, then not connected each override the status code. An unknown code
    /// maps to online.png, the same as "NLN", and "brb" with connected true gives "brb.png" because
    /// the code is upper-cased.
    /// </summary>
    private static string GetStatusAssetFileName(string statusCode, bool connected, bool signingOut, bool blocked = false)
    {
        if (blocked)
        {
            return "blocked.png";
        }

        if (signingOut)
        {
            return "signing-out.png";
        }

        if (!connected)
        {
            return "offline.png";
        }

        return statusCode.ToUpperInvariant() switch
        {
            "NLN" => "online.png",
            "BSY" => "busy.png",
            "BRB" => "brb.png",
            "AWY" => "away.png",
            "PHN" => "phone.png",
            "LUN" => "lunch.png",
            "HDN" => "hidden.png",
            _ => "online.png"
        };
    }
}
