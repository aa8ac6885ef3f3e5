/*
 * Holds the app's fonts and a colour palette whose light or dark variant is chosen by the Dark
 * flag. It also has factories that build brushes, Runs and TextBlocks from that palette. Colour
 * properties are computed again on each read, and each call to B makes a new brush, so no brush
 * instance is shared between elements.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace WordPeek;

/// <summary>
/// One palette shared by every window. <see cref="Dark"/> is read once at startup —
/// changing Windows' theme needs a restart (see <see cref="Settings.DarkMode"/>).
/// </summary>
public static class Theme
{
    /// <summary>
    /// Because the field is static readonly, it is evaluated once when the type is first used, and
    /// every colour property below branches on that one value.
    /// </summary>
    public static readonly bool Dark = Settings.DarkMode;

    /// <summary>
    /// Each string is a fallback list, and WPF takes the first listed font that is installed for
    /// each character.
    /// </summary>
    public static readonly FontFamily Jp = new("Yu Mincho, MS Mincho, Yu Gothic UI, Meiryo, Malgun Gothic");
    public static readonly FontFamily Kr = new("Batang, Malgun Gothic");
    public static readonly FontFamily Ui = new("Malgun Gothic, Segoe UI, Yu Gothic UI");

    public static Color Label => Dark ? Color.FromRgb(242, 242, 242) : Color.FromRgb(29, 35, 33);
    public static Color Secondary => Dark ? Color.FromRgb(184, 188, 185) : Color.FromRgb(102, 112, 107);
    public static Color Tertiary => Dark ? Color.FromRgb(138, 143, 140) : Color.FromRgb(154, 162, 158);
    public static Color Reading => Dark ? Color.FromRgb(217, 166, 106) : Color.FromRgb(139, 90, 43);
    public static Color Green => Dark ? Color.FromRgb(111, 207, 138) : Color.FromRgb(46, 125, 71);
    /// <summary>Warning red, the same in both themes.</summary>
    public static Color Red => Color.FromRgb(224, 58, 58);
    /// <summary>
    /// FromArgb takes alpha first. The panel at 240 or 242 out of 255 is nearly opaque, and cards
    /// at 140 or 144 are more translucent, so the panel shows through them.
    /// </summary>
    public static Color PanelBg => Dark ? Color.FromArgb(240, 42, 45, 43) : Color.FromArgb(242, 247, 248, 245);
    public static Color CardBg => Dark ? Color.FromArgb(144, 58, 62, 60) : Color.FromArgb(140, 255, 255, 255);
    public static Color Border => Dark ? Color.FromArgb(96, 255, 255, 255) : Color.FromArgb(48, 0, 0, 0);

    public static SolidColorBrush B(Color c) => new(c);

    /// <summary>
    /// The family defaults to Ui and the weight to Normal, so callers only pass what differs.
    /// </summary>
    public static Run Run(string text, double size, Color color, FontFamily? family = null, FontWeight? weight = null) => new(text)
    {
        FontSize = size,
        Foreground = B(color),
        FontFamily = family ?? Ui,
        FontWeight = weight ?? FontWeights.Normal,
    };

    public static System.Windows.Controls.TextBlock Text(string s, double size, Color color,
        FontFamily? family = null, FontWeight? weight = null, bool wrap = false, double maxWidth = 0)
    {
        var t = new System.Windows.Controls.TextBlock
        {
            Text = s,
            FontSize = size,
            Foreground = B(color),
            FontFamily = family ?? Ui,
            FontWeight = weight ?? FontWeights.Normal,
        };
        // Wrapped text is capped at maxWidth only when maxWidth is positive, so the default 0
        // leaves the width uncapped.
        if (wrap)
        {
            t.TextWrapping = System.Windows.TextWrapping.Wrap;
            if (maxWidth > 0)
                t.MaxWidth = maxWidth;
        }
        else
        {
            // Unwrapped text is never ellipsized and simply grows as wide as its content.
            t.TextTrimming = System.Windows.TextTrimming.None;
        }
        return t;
    }
}
