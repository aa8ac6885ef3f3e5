/*
 * Builds and places a popup of kanji cards next to a screen point. Show records the text and
 * anchor, has Build assemble the content, and sizes it with Fit at the scale of that point. It
 * puts the window just below the point, or above it when it would run past the bottom of the work
 * area. Build lays out an optional reading line, then gloss and translation rows for logged-in
 * users, then rows of cards drawn by CardView. Async gloss and translation results compare
 * ShownText with their own text, so results for text no longer shown are dropped. Clamp runs on
 * every size change to keep the grown window on screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace WordPeek
{
    public sealed class CardWindow : PopupWindow
    {
        /// <summary>
        /// CardWidth is the fixed card width in layout units; cards in a row are separated by
        /// 8-unit gaps.
        /// </summary>
        public const double CardWidth = 236;
        public const int PerRow = 3, MaxCards = 12;
        /// <summary>
        /// Set on each Show and read by the async gloss and translation callbacks to detect that
        /// the popup has moved on.
        /// </summary>
        public string ShownText { get; private set; } = "";
        /// <summary>
        /// The point of the last Show, kept so Clamp measures against the same work area that
        /// placed the window.
        /// </summary>
        private Native.POINT anchor;

        /// <summary>
        /// Show the text with its readings above the cards.
        /// </summary>
        public bool ShowYomi = true;

        /// <summary>
        /// Pulls the window back inside the work area with an 8-pixel margin, moving it without
        /// resizing or activating it. Example: with a work area right edge of 1920, width 400 and
        /// left 1600, x = max(Left+8, min(1600, 1512)) = 1512.
        /// </summary>
        private void Clamp()
        {
            // A hidden or not-yet-measured window has nothing to clamp.
            if (!IsVisible) return;
            var r = PhysicalRect;
            if (r.IsEmpty) return;
            var wa = WorkArea(anchor);
            int x = Math.Max(wa.Left + 8, Math.Min(r.Left, wa.Right - r.Width - 8));
            int y = Math.Max(wa.Top + 8, Math.Min(r.Top, wa.Bottom - r.Height - 8));
            // SetWindowPos is called only when the position actually changes.
            if (x != r.Left || y != r.Top)
                Native.SetWindowPos(Handle, Native.HWND_TOPMOST,
                    x, y, 0, 0, Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
        }

        public CardWindow() : base(false)
        {
            // Content can grow after showing, for example when the gloss line appears, so every
            // size change re-checks the bounds.
            SizeChanged += (_, _) => Clamp();
        }

        public void Show(List<Kanji> list, int total, string text,
            Yomi.Analysis analysis, Native.POINT p, string? context = null)
        {
            ShownText = text;
            anchor = p;
            double scale = Native.ScaleAt(p);
            var size = Fit(Panel(Build(list, total, text, analysis, context), 14), scale);
            var wa = WorkArea(p);
            // Centres the popup on the point, then clamps it. Example: p.X = 100, width 300 and
            // work-area left 0 give min(-50, …) = -50, which is raised to 8.
            int x = Math.Max(wa.Left + 8, Math.Min(p.X - size.Width / 2, wa.Right - size.Width - 8));
            // The net offset is 12 scaled pixels below the point, with each part truncated
            // separately. At scale 1.5 this is 27 - 9 = 18.
            int y = p.Y + (int)(18 * scale) - (int)(6 * scale);
            // On overflow the popup flips above the point with an 18-pixel scaled gap, then is
            // clamped into the work area.
            if (y + size.Height > wa.Bottom - 8)
                y = Math.Max(wa.Top + 8, Math.Min(p.Y - (int)(18 * scale) - size.Height, wa.Bottom - size.Height - 8));
            ShowAt(x, y);
        }

        private UIElement Build(List<Kanji> list, int total, string text,
            Yomi.Analysis analysis, string? context)
        {
            var col = new StackPanel { Margin = new Thickness(10) };
            int row = Math.Min(list.Count, PerRow);
            // The width of the first row of cards, used as MaxWidth so text lines never outgrow
            // the cards. With 3 cards it is 3·236 + 2·8 = 724, with 1 card it is 236, and with
            // none it is 0.
            double rowWidth = row * CardWidth + Math.Max(0, row - 1) * 8;

            // The text with readings in parentheses, only when at least one piece has a reading.
            if (ShowYomi && analysis is not null &&
                analysis.Pieces.Any(pc => pc.Reading is not null))
            {
                // Only the clipped flag is used here; the line is rebuilt from the analysis
                // pieces, and a trailing ellipsis marks the cut.
                var (shown, clipped) = Yomi.DisplayText(text);
                var line = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = rowWidth,
                    MaxHeight = 60,
                    Margin = new Thickness(0, 0, 0, 8),
                };
                foreach (var p in analysis.Pieces)
                {
                    line.Inlines.Add(Theme.Run(p.Text, 13, Theme.Label, Theme.Jp));
                    // A reading is added only when it differs from the piece, so pieces whose
                    // reading equals their own text are not repeated.
                    if (p.Reading is { } r && r != p.Text)
                        line.Inlines.Add(Theme.Run("(" + r + ")", 11, Theme.Reading));
                }
                if (clipped) line.Inlines.Add(Theme.Run(" …", 11, Theme.Reading));
                col.Children.Add(line);
            }

            if (Sync.Shared.IsLoggedIn)
            {
                // Gloss line, shown once the lookup answers for the text still on screen.
                var gl = Theme.Text("", 12, Theme.Label, null, null, true, rowWidth);
                // The gloss line stays collapsed until a gloss arrives, so it leaves no empty gap.
                gl.Visibility = Visibility.Collapsed;
                gl.Margin = new Thickness(0, 0, 0, 8);
                col.Children.Add(gl);
                // The continuation runs on the UI synchronization context captured here, so it may
                // touch gl. The ShownText check drops a gloss that arrives after the popup shows
                // other text.
                Yomi.Gloss(text).ContinueWith(tk =>
                {
                    string? g = tk.Result;
                    if (g is not null && ShownText == text) { gl.Text = "뜻 · " + g; gl.Visibility = Visibility.Visible; }
                }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());

                // Sentence translation on demand, when a surrounding sentence is known.
                string? ctx = context?.Trim();
                // The translate button is offered only when the trimmed context is non-empty.
                if (!string.IsNullOrEmpty(ctx))
                {
                    var tl = Theme.Text("", 12, Theme.Label, null, null, true, rowWidth);
                    tl.Visibility = Visibility.Collapsed;
                    tl.Margin = new Thickness(0, 0, 0, 8);
                    // Focusable is false so clicking the button does not take keyboard focus.
                    var btn = new Button
                    {
                        Content = "문장 번역",
                        FontSize = 11,
                        Padding = new Thickness(8, 2, 8, 2),
                        Margin = new Thickness(0, 0, 0, 8),
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                        Focusable = false
                    };
                    btn.Click += async (_, _) =>
                    {
                        // The button is disabled after the first click, so each build sends at
                        // most one translation request.
                        btn.IsEnabled = false;
                        tl.Text = "번역 중…";
                        tl.Visibility = Visibility.Visible;
                        var (ko, en) = await Yomi.Translate(ctx);
                        if (ShownText != text) return;
                        // Prefers the Korean translation, then the English one, then a failure
                        // message.
                        tl.Text = ko ?? en ?? "번역하지 못했어요";
                    };
                    col.Children.Add(btn);
                    col.Children.Add(tl);
                }
            }

            // Each chunk of PerRow cards gets its own grid whose columns alternate card and 8-unit
            // gap, so card c sits in column 2c. Example: 5 cards make rows of 3 and 2, and the
            // second row has columns 236, 8, 236.
            for (int i = 0; i < list.Count; i += PerRow)
            {
                var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
                var chunk = list.Skip(i).Take(PerRow).ToList();
                for (int c = 0; c < chunk.Count; c++)
                {
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(CardWidth) });
                    if (c < chunk.Count - 1)
                        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
                }
                for (int c = 0; c < chunk.Count; c++)
                {
                    var el = CardView(chunk[c]);
                    Grid.SetColumn(el, c * 2);
                    grid.Children.Add(el);
                }
                col.Children.Add(grid);
            }
            // When fewer cards are shown than exist, a note gives the rest, for example total 20
            // with 12 shown gives 8. Otherwise the last element's bottom margin is zeroed so no
            // trailing gap remains.
            if (total > list.Count)
                col.Children.Add(Theme.Text($"… 외 {total - list.Count}자 더 있어요",
                    11, Theme.Secondary));
            else if (col.Children.Count > 0 && col.Children[^1] is FrameworkElement last)
                last.Margin = new Thickness(last.Margin.Left, last.Margin.Top, last.Margin.Right, 0);
            return col;
        }

        /// <summary>
        /// One card: the character with its Korean reading, meaning, grade and progress,
        /// on and kun readings with examples, and a note. Clicking opens the dictionary entry.
        /// </summary>
        private UIElement CardView(Kanji k)
        {
            var body = new StackPanel { Margin = new Thickness(10, 8, 10, 10) };
            var card = new Border
            {
                Background = Theme.B(Theme.CardBg),
                CornerRadius = new CornerRadius(10),
                Child = body,
                Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Stretch,
            };
            // The dictionary link is built from the server address and the character's code point
            // in hex.
            string url = Sync.Shared.Server + "/dict/jp/#k-" + Dict.CodePointHex(k.J);
            // The second release of a double click has ClickCount 2 and is ignored, so a double
            // click opens the page once.
            card.MouseLeftButtonUp += (_, e) => { if (e.ClickCount == 1) Sync.OpenUrl(url); };

            // The usable text width is the card width minus the body's 10 + 10 horizontal margins.
            double textWidth = CardWidth - 20;
            var headerPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            headerPanel.Children.Add(Theme.Text(k.J, 54, Theme.Label, Theme.Jp, FontWeights.SemiBold));
            // Korean readings next to the character, unless the only one is the character itself.
            var readingParts = k.K.Split('/', StringSplitOptions.RemoveEmptyEntries);
            // Readings are split on '/' and joined with spaces, so "a/b" shows as "a b". Empty
            // parts are dropped.
            if (readingParts.Length > 0 && !(readingParts.Length == 1 && readingParts[0] == k.J))
            {
                var koreanReading = Theme.Text(string.Join(" ", readingParts), 40, Theme.Green, Theme.Kr, FontWeights.SemiBold);
                koreanReading.Margin = new Thickness(10, 0, 0, 0);
                koreanReading.VerticalAlignment = VerticalAlignment.Bottom;
                koreanReading.Padding = new Thickness(0, 0, 0, 6);
                headerPanel.Children.Add(koreanReading);
            }
            body.Children.Add(headerPanel);

            var meaningLine = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = textWidth };
            meaningLine.Margin = new Thickness(0, 3, 0, 0);
            if (k.E.Length > 0)
            {
                meaningLine.Inlines.Add(Theme.Run(k.E + "  ", 18, Theme.Green, weight: FontWeights.Bold));
                meaningLine.Inlines.Add(Theme.Run(k.H, 13, Theme.Label));
            }
            else
            {
                meaningLine.Inlines.Add(Theme.Run("한국 대응 없음", 12, Theme.Secondary));
            }
            body.Children.Add(meaningLine);

            // Grade and study progress on one line.
            var metaLine = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = textWidth };
            metaLine.Margin = new Thickness(0, 3, 0, 6);
            // G values of 8 and 9 get their own labels and other positive values show as a school
            // year. Zero or less shows no grade.
            string grade = k.G == 8 ? "중학 이상" : k.G == 9 ? "상용 외" : k.G > 0 ? $"{k.G}학년" : "";
            if (grade.Length > 0) metaLine.Inlines.Add(Theme.Run(grade, 10, Theme.Tertiary));
            if (Sync.Shared.ProgressLine(k) is { } pr)
            {
                // A spacer is added only when a grade is already on the line.
                if (metaLine.Inlines.Count > 0) metaLine.Inlines.Add(Theme.Run("   ", 10, Theme.Tertiary));
                metaLine.Inlines.Add(Theme.Run(pr.text, 10, pr.color, weight: FontWeights.SemiBold));
            }
            // The meta line is added only when it has a grade or a progress entry.
            if (metaLine.Inlines.Count > 0) body.Children.Add(metaLine);

            if (k.On.Count > 0)
            {
                body.Children.Add(Section("음독"));
                // At most four on readings are listed; the kun list below is capped the same way.
                foreach (var r in k.On.Take(4)) body.Children.Add(ReadingLine(r, textWidth));
            }
            if (k.Kun.Count > 0)
            {
                body.Children.Add(Section("훈독"));
                foreach (var r in k.Kun.Take(4)) body.Children.Add(ReadingLine(r, textWidth));
            }
            if (k.N.Length > 0)
                body.Children.Add(Theme.Text(k.N, 11, Theme.Secondary, null, null, true, textWidth));

            return card;
        }

        private static TextBlock Section(string s)
        {
            var t = Theme.Text(s, 10, Theme.Secondary, weight: FontWeights.Bold);
            t.Margin = new Thickness(0, 3, 0, 1);
            return t;
        }

        /// <summary>
        /// Sp readings are marked with a red triangle. IsHyogai readings are dimmed and tagged. At
        /// most two examples follow.
        /// </summary>
        private static TextBlock ReadingLine(Reading r, double width)
        {
            var t = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = width };
            t.Margin = new Thickness(0, 1, 0, 1);
            if (r.Sp) t.Inlines.Add(Theme.Run("△", 10, Theme.Red));
            t.Inlines.Add(Theme.Run(r.R, 15, r.IsHyogai ? Theme.Secondary : Theme.Reading,
                Theme.Jp, FontWeights.Bold));
            if (r.IsHyogai) t.Inlines.Add(Theme.Run(" 표외", 9, Theme.Tertiary, weight: FontWeights.Bold));
            // Up to two example words.
            t.Inlines.Add(Theme.Run("  " + string.Join("  ", r.Ex.Take(2)),
                12, Theme.Secondary, Theme.Jp));
            return t;
        }
    }
}
