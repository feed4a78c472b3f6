namespace Valvaren.Client.Windows;

/// <summary>
/// The message font and colour. The WPF and System.Drawing views of it live in
/// MochaMessageStyle.Wpf.cs, so the plain values can be used without loading either.
/// </summary>
public sealed partial record MochaMessageStyle(
    string FontFamilyName,
    double FontSizePoints,
    bool Bold,
    bool Italic,
    bool Underline,
    string ColorHex)
{
    public static MochaMessageStyle Default { get; } = new("Microsoft Sans Serif", 9.8d, false, false, false, "#000000");

    /// <summary>
    /// WPF sizes are in device-independent pixels of 1/96 inch; a point is 1/72 inch.
    /// </summary>
    public double FontSizeDip => FontSizePoints * 96d / 72d;
}
