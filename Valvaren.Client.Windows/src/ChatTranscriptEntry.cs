/*
 * Holds one styled chat transcript row for WPF binding. Text, font and brush values are fixed when
 * the row is built through init setters. FontSize is the only value that changes afterward and
 * raises PropertyChanged. The two factories copy a message style (or the default) into a new row,
 * or build a system row whose brush depends on the tone. Both then call ApplyTextSizeScale(1), so
 * FontSize starts at BaseFontSize. Later scale changes are always computed from BaseFontSize, so
 * repeated steps do not compound.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Valvaren.Client.Windows
{
    /// <summary>
    /// Row shown in the transcript of <see cref="ChatWindow"/>. <see cref="FontSize"/> is what WPF should draw
    /// with after applying the window's <strong>Text Size</strong> menu (raise/lower) to <see cref="BaseFontSize"/> — see <see cref="ApplyTextSizeScale"/>.
    /// </summary>
    public sealed class ChatTranscriptEntry : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing value for FontSize; it stays 0 until ApplyTextSizeScale runs, which both
        /// factories do before returning.
        /// </summary>
        private double _fontSize;

        public string Text { get; init; } = string.Empty;
        public string FontFamilyName { get; init; } = MochaMessageStyle.Default.FontFamilyName;
        /// <summary>Stable baseline for scale steps.</summary>
        public double BaseFontSize { get; init; } = MochaMessageStyle.Default.FontSizeDip;
        public FontWeight FontWeight { get; init; } = FontWeights.Normal;
        public FontStyle FontStyle { get; init; } = System.Windows.FontStyles.Normal;
        public Brush ForegroundBrush { get; init; } = Brushes.Black;
        /// <summary>Multiply <see cref="BaseFontSize"/> by the scale (invalid scales count as 1) then push to <see cref="FontSize"/>.</summary>
        public void ApplyTextSizeScale(double scale)
        {
            // NaN, infinity, zero or a negative scale fall back to 1, which returns the row to its
            // base size.
            if (!double.IsFinite(scale) || scale <= 0)
                scale = 1;

            // For example, a base of 12 with scale 1.25 gives 15. Rounding to two decimals keeps
            // results like 13 × 1.1 at 14.3, so the same scale applied again compares equal in
            // SetField.
            FontSize = Math.Round(BaseFontSize * scale, 2);
        }

        public double FontSize
        {
            get => _fontSize;
            // Only ApplyTextSizeScale can change this, and SetField notifies bindings so the drawn
            // text resizes.
            private set => SetField(ref _fontSize, value);
        }

        public TextDecorationCollection? TextDecorations { get; init; }
        public bool AllowEmoticons { get; init; }
        public ChatTranscriptTone Tone { get; init; } = ChatTranscriptTone.Normal;

        /// <summary>Create a transcript row that respects <see cref="MochaMessageStyle.FontSizeDip"/> and <see cref="MochaMessageStyle.ForegroundBrush"/>.</summary>
        public static ChatTranscriptEntry Create(string text, MochaMessageStyle? style = null, bool allowEmoticons = false, ChatTranscriptTone tone = ChatTranscriptTone.Normal)
        {
            // A null style falls back to the default style, and null text becomes an empty string.
            MochaMessageStyle s = style ?? MochaMessageStyle.Default;
            ChatTranscriptEntry row = new()
            {
                Text = text ?? string.Empty,
                FontFamilyName = s.FontFamilyName,
                BaseFontSize = s.FontSizeDip,
                FontWeight = s.WpfFontWeight,
                FontStyle = s.WpfFontStyle,
                TextDecorations = s.WpfTextDecorations,
                ForegroundBrush = s.ForegroundBrush,
                AllowEmoticons = allowEmoticons,
                Tone = tone
            };
            row.ApplyTextSizeScale(1);
            return row;
        }

        public static ChatTranscriptEntry CreateSystem(string text, ChatTranscriptTone tone, bool allowEmoticons = false)
        {
            // Pending gives a mid grey, Error gives red, and any other tone, including Normal,
            // gives dark grey.
            SolidColorBrush brush = tone switch
            {
                ChatTranscriptTone.Pending => new SolidColorBrush(Color.FromRgb(94, 94, 94)),
                ChatTranscriptTone.Error => new SolidColorBrush(Color.FromRgb(193, 16, 16)),
                _ => new SolidColorBrush(Color.FromRgb(60, 60, 60))
            };
            // A frozen brush cannot be modified and can be used from threads other than the one
            // that created it.
            brush.Freeze();
            // System rows take every font setting from the default style; only the brush follows
            // the tone.
            MochaMessageStyle s = MochaMessageStyle.Default;
            ChatTranscriptEntry row = new()
            {
                Text = text ?? string.Empty,
                FontFamilyName = s.FontFamilyName,
                BaseFontSize = s.FontSizeDip,
                FontWeight = s.WpfFontWeight,
                FontStyle = s.WpfFontStyle,
                TextDecorations = s.WpfTextDecorations,
                ForegroundBrush = brush,
                AllowEmoticons = allowEmoticons,
                Tone = tone
            };
            row.ApplyTextSizeScale(1);
            return row;
        }

        private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            // An unchanged value returns false without raising PropertyChanged, so reapplying the
            // current scale sends no notification.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            // CallerMemberName supplies the calling property's name, here FontSize.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

    }
}
