using System.Windows;

namespace WordPeek;

/// <summary>
/// The small click-through tooltip — the word, its reading and, once known, a gloss.
/// </summary>
public sealed class TipWindow : PopupWindow
{
    public TipWindow() : base(clickThrough: true)
    {
    }

    /// <summary>
    /// The lookup's result arrived after the tooltip was shown — add the gloss,
    /// keeping the reading and anchor. No-op if the tooltip now shows another word
    /// or is hidden.
    /// </summary>
    public void SetGloss(string gloss, string word)
    {
        // A late gloss for a different word, or one that arrives after hiding, is dropped.
        if (last is not { } t || t.word != word || !IsVisible)
            return;
        Show(t.word, t.reading, gloss, t.near, t.p);
    }

    /// <summary>
    /// The last word, reading and anchor, kept so SetGloss can rebuild the same tooltip.
    /// </summary>
    private (string word, string reading, System.Drawing.Rectangle? near, Native.POINT p)? last;

    public void Show(string word, string reading, string gloss, System.Drawing.Rectangle? near, Native.POINT p)
    {
        last = (word, reading, near, p);
        var t = new System.Windows.Controls.TextBlock { TextWrapping = TextWrapping.NoWrap };
        t.Margin = new Thickness(9, 4, 9, 5);
        t.Inlines.Add(Theme.Run(word, 14, Theme.Label, Theme.Jp));
        t.Inlines.Add(Theme.Run("  " + reading, 13, Theme.Reading));
        if (!string.IsNullOrEmpty(gloss))
            t.Inlines.Add(Theme.Run("  ·  " + gloss, 12, Theme.Label));
        var posScale = Native.ScaleAt(p);
        var size = Fit(Panel(t, 8), posScale);
        var work = WorkArea(p);
        int x, y;
        if (near is { } b)
        {
            // Anchor under the word's box, left edges aligned; the panel's margin is
            // taken off so the visible edge lines up with the word.
            const double MarginBorderDip = 6; // PopupWindow.Panel margin
            const double BelowGapDip = 5;     // gap below the word
            // At scale 1.5 the 6 DIP margin is 9 px, so the window starts 9 px left of the word.
            x = b.Left - (int)(MarginBorderDip * posScale);
            // At scale 1.5 this is Bottom + 7 − 9, so the visible panel edge sits about 5 DIP
            // under the word.
            y = b.Bottom + (int)(BelowGapDip * posScale) - (int)(MarginBorderDip * posScale);
            // No room under the word → put it above the word's top edge.
            if (y + size.Height > work.Bottom - 4)
            {
                const double FitUpDip = 1;
                // Bottom edge overlaps the word's top by 1 DIP.
                y = b.Top - size.Height + (int)(FitUpDip * posScale);
            }
        }
        else
        {
            // Offsets 14 and 22 DIP keep the tooltip clear of the cursor.
            x = p.X + (int)(14 * posScale);
            y = p.Y + (int)(22 * posScale);
            // no room below the cursor → put it above
            if (y + size.Height > work.Bottom - 4)
                y = p.Y - (int)(18 * posScale) - size.Height;
        }

        // Clamped horizontally with a 4 px inset; the left edge wins if the tooltip is wider than
        // the work area.
        x = Math.Max(work.Left + 4, Math.Min(x, work.Right - size.Width - 4));
        // Only the top edge is clamped; the bottom check happens in the placement branches above.
        y = Math.Max(work.Top + 4, y);
        ShowAt(x, y);
    }
}
