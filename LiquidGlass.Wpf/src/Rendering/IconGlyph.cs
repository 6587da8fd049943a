/*
 * Decides whether content is an icon rather than text: a string, or a TextBlock's text, made only
 * of private-use glyphs and whitespace with at least one glyph. The same check serves as a one-way
 * binding converter that returns the boolean.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace LiquidGlass.Wpf.Rendering;

/// <summary>
/// Recognises content that consists only of private-use-area glyphs, given as a
/// <c>string</c> or as a <c>TextBlock</c>'s text.
/// </summary>
internal sealed class IconGlyph : IValueConverter
{
    public static readonly IconGlyph Converter = new();

    public static bool IsGlyph(object? content) => content switch
    {
        string text => IsGlyphText(text),
        TextBlock text => IsGlyphText(text.Text),
        _ => false,
    };

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => IsGlyph(value);

    /// <summary>
    /// Conversion is one-way; binding back throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();

    static bool IsGlyphText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var glyphs = 0;
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (char.IsWhiteSpace(ch))
            {
                continue;
            }
            if (ch >= '\uE000' && ch <= '\uF8FF')
            {
                glyphs++;
            }
            else if (char.IsHighSurrogate(ch) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])
                     && char.ConvertToUtf32(ch, text[i + 1]) >= 0xF0000)
            {
                // A valid surrogate pair at U+F0000 or above, in the supplementary private use
                // planes, counts as one glyph, and the index skips its low half.
                glyphs++;
                i++;
            }
            else
            {
                // Any other character makes this text rather than an icon.
                return false;
            }
        }
        return glyphs > 0;
    }
}
