using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Text;

namespace WordPeek
{
    /// <summary>
    /// Reads text under the cursor or in the selection through UI Automation,
    /// with a copy keystroke as a fallback.
    /// </summary>
    public static class Uia
    {
        /// <summary>
        /// Characters read on each side of the hit character, and the longest element name that is
        /// taken whole.
        /// </summary>
        public const int Window = 40;

        /// <summary>
        /// Index is the hit character's position in Text. It is -1, with Range null, when Text is a
        /// whole element name.
        /// </summary>
        public sealed class Hit
        {
            public AutomationElement Element = null!;
            public TextPatternRange? Range;
            public int Index;
            public string Text = "";
        }

        /// <summary>
        /// Selected text of the focused element, if it exposes a text pattern.
        /// </summary>
        public static Task<string?> Selection() => WithTimeout(() =>
        {
            var el = AutomationElement.FocusedElement;
            var text = el == null ? null : TextOf(el);
            if (text == null) return null;
            var ranges = text.GetSelection();
            if (ranges == null || ranges.Length == 0) return null;
            // Each range is capped at 4000 characters, and ranges are joined without a separator.
            var s = string.Concat(ranges.Select(r => r.GetText(4000)));
            return s.Length > 0 ? s : null;
        }, 400);

        /// <summary>
        /// Screen bounds of the first selected range of the focused element.
        /// </summary>
        public static Task<Rectangle?> SelectionBounds() => WithTimeoutStruct(() =>
        {
            var el = AutomationElement.FocusedElement;
            var tp = el == null ? null : TextOf(el);
            var sel = tp == null ? null : tp.GetSelection();
            if (sel == null || sel.Length == 0) return null;
            return Union(sel[0].GetBoundingRectangles());
        }, 300);

        /// <summary>
        /// Text around the character under the point. Elements without a text pattern
        /// give their whole name when it is short; otherwise null, so OCR takes over.
        /// </summary>
        public static Task<Hit?> HitAt(Native.POINT p) => WithTimeout(() =>
        {
            var pt = new System.Windows.Point(p.X, p.Y);
            var el = AutomationElement.FromPoint(pt);
            if (el == null) return null;
            var text = TextOf(el);
            string kind = "?";
            // Reading Current properties can throw once the element is gone; the default is then
            // kept.
            try { kind = el.Current.ControlType.ProgrammaticName; } catch { }
            if (text == null)
            {
                string name = "";
                try { name = el.Current.Name ?? ""; } catch { }
                if (name.Length == 0 || name.Length > Window)
                {
                    Log.Debug($"위치 불명({kind}) → OCR로");
                    return null;
                }
                Log.Debug($"짧은 라벨 전체({kind}): {name}");
                return new Hit { Element = el, Text = name, Index = -1 };
            }

            TextPatternRange? r = null;
            try
            {
                r = text.RangeFromPoint(pt);
            }
            catch (Exception ex)
            {
                Log.Debug($"RangeFromPoint 실패({kind}): {ex.Message}");
            }
            if (r == null) return null;

            // Some controls answer RangeFromPoint with a range far from the point;
            // reject it when the character's box does not hold the cursor.
            r.ExpandToEnclosingUnit(TextUnit.Character);
            var charBox = Union(r.GetBoundingRectangles());
            // When the character has no measurable box, the range is accepted without the check.
            if (charBox.HasValue)
            {
                var rr = charBox.Value;
                // Adds a tolerance of 6 pixels sideways and 4 up and down around the character's
                // box.
                rr.Inflate(6, 4);
                if (!rr.Contains(new System.Drawing.Point(p.X, p.Y)))
                {
                    Log.Debug($"RangeFromPoint 틀림({kind}): 글자 {charBox} 마우스 {p.X},{p.Y}");
                    return null;
                }
            }

            var start = r.Clone();
            // moved is the negative count of characters the start really moved, smaller than
            // Window near the start of the text. A hit 15 characters in gives moved = -15, so the
            // hit's index in the text is 15.
            int moved = start.MoveEndpointByUnit(TextPatternRangeEndpoint.Start, TextUnit.Character, -Window);
            start.MoveEndpointByUnit(TextPatternRangeEndpoint.End, TextUnit.Character, Window);
            string around = start.GetText(168);
            int i = Math.Max(0, -moved);
            // An index past the text's end means the range text came back shorter than the move
            // claimed.
            if (around.Length == 0 || i >= around.Length) return null;

            Log.Debug($"글자 {i} 주변({kind}): {around.Replace("\r", "").Replace("\n", "⏎")}");
            return new Hit { Element = el, Range = start, Text = around, Index = i };
        }, 450);

        /// <summary>Screen bounds of characters [s, e) of the hit, or of the whole element
        /// when the range cannot be measured.</summary>
        public static Task<Rectangle?> Bounds(Hit hit, int s, int e) => WithTimeoutStruct(() =>
        {
            if (hit.Range != null && hit.Index >= 0 && e > s)
            {
                try
                {
                    var sel = hit.Range.Clone();
                    // s and e index into Text, which begins at the range's start. The end is
                    // collapsed onto the moved start, so the end's move of e - s counts from there
                    // and not from the old end.
                    sel.MoveEndpointByUnit(TextPatternRangeEndpoint.Start, TextUnit.Character, s);
                    sel.MoveEndpointByRange(TextPatternRangeEndpoint.End, sel, TextPatternRangeEndpoint.Start);
                    sel.MoveEndpointByUnit(TextPatternRangeEndpoint.End, TextUnit.Character, e - s);
                    var r = Union(sel.GetBoundingRectangles());
                    if (r.HasValue) return r;
                }
                catch { }
            }
            try
            {
                var r = hit.Element.Current.BoundingRectangle;
                if (r.Width > 0 && r.Height > 0 && r.Height < 200)
                    return new Rectangle((int)r.X, (int)r.Y, (int)r.Width, (int)r.Height);
            }
            catch { }
            return null;
        }, 300);

        // UIA calls can hang on some applications; give up after the time limit.
        private static async Task<T?> WithTimeout<T>(Func<T?> f, int ms) where T : class
        {
            // The UIA call runs on a pool thread. After the timeout it keeps running, and its
            // result is dropped.
            var t = Task.Run(f);
            if (await Task.WhenAny(t, Task.Delay(ms)) != t)
            {
                Log.Debug("UIA 시간 초과");
                return null;
            }
            try { return t.Result; }
            catch (Exception ex) { Log.Debug("UIA 실패: " + ex.Message); return null; }
        }

        /// <summary>
        /// A separate method for Rectangle?, since WithTimeout's class constraint excludes nullable
        /// structs.
        /// </summary>
        private static async Task<Rectangle?> WithTimeoutStruct(Func<Rectangle?> f, int ms)
        {
            var t = Task.Run(f);
            if (await Task.WhenAny(t, Task.Delay(ms)) != t)
                return null;
            try { return t.Result; }
            catch { return null; }
        }

        /// <summary>Text pattern of the element, or null when it has none.</summary>
        private static TextPattern? TextOf(AutomationElement el)
        {
            try
            {
                return el.TryGetCurrentPattern(TextPattern.Pattern, out var p) ? p as TextPattern : null;
            }
            catch
            {
                return null;
            }
        }

        private static Rectangle? Union(Rect[] rects)
        {
            Rectangle? u = null;
            foreach (var r in rects)
            {
                // Empty, zero-sized and infinite rectangles are skipped.
                if (r.IsEmpty || r.Width <= 0 || r.Height <= 0 || double.IsInfinity(r.X)) continue;
                // The position is truncated and the size rounded up, so the box stays at least as
                // wide as the source.
                var b = new Rectangle((int)r.X, (int)r.Y, (int)Math.Ceiling(r.Width), (int)Math.Ceiling(r.Height));
                u = u == null ? b : Rectangle.Union(u.Value, b);
            }
            return u;
        }

        /// <summary>Sends Ctrl+C and reads the copied text, then puts the previous
        /// clipboard contents back.</summary>
        public static async Task<string?> ViaCopy()
        {
            // If the sequence number is unchanged after the wait, the copy changed nothing, so
            // nothing is read and nothing is restored.
            uint seq = Native.GetClipboardSequenceNumber();
            IDataObject? saved = null;
            try { saved = SnapshotClipboard(); } catch { }
            Native.SendKeys((Native.VK_CONTROL, false), (Native.VK_C, false), (Native.VK_C, true), (Native.VK_CONTROL, true));
            // Gives the target application time to handle the keystroke.
            await Task.Delay(180);
            string? s = null;
            if (Native.GetClipboardSequenceNumber() != seq)
            {
                try { if (Clipboard.ContainsText()) s = Clipboard.GetText(); } catch { }
                // Restore what was on the clipboard before the copy; clear it if nothing was saved.
                try
                {
                    // true keeps the restored data on the clipboard after this process exits.
                    if (saved != null) Clipboard.SetDataObject(saved, true);
                    else Clipboard.Clear();
                }
                catch { }
            }
            return string.IsNullOrEmpty(s) ? null : s;
        }

        /// <summary>Copies every format of the current clipboard contents that can be read
        /// into a new data object; null when nothing could be copied.</summary>
        private static IDataObject? SnapshotClipboard()
        {
            var src = Clipboard.GetDataObject();
            if (src == null) return null;
            var copy = new DataObject();
            int n = 0;
            foreach (var f in src.GetFormats(false))
            {
                try
                {
                    // Formats are read without conversion. Formats that cannot be read are
                    // skipped.
                    var d = src.GetData(f, false);
                    if (d != null) { copy.SetData(f, d, false); n++; }
                }
                catch { }
            }
            return n > 0 ? copy : null;
        }
    }
}
