using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Threading.Tasks;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace WordPeek;

/// <summary>
/// On-device Japanese OCR (Windows.Media.Ocr — offline, no install). Recognition area: a 720 x 170 DIP
/// strip centered on the cursor, multiplied by the scale of the monitor the cursor is on (captured at
/// native physical resolution). Small captures are upscaled before recognition. Words are extracted via
/// the Yomi tokenizer, and each token's segment (start/end) is mapped back to its pixel rect through the
/// recognized characters (<see cref="Line.Chars"/>).
/// </summary>
public static class Ocr
{
    /// <summary>Recognition area (DIP, cursor-centered); multiplied by the current display scale to get physical px.</summary>
    public static readonly System.Windows.Size CropDip = new(720, 170);

    static bool? available;
    static OcrEngine? engine;

    public static bool Available => available ??= SafeIsSupported();
    static bool SafeIsSupported()
    {
        try { return OcrEngine.IsLanguageSupported(new Language("ja")); }
        catch (Exception ex) { Log.Write("OCR 확인 실패: " + ex.Message); return false; }
    }

    static OcrEngine? Engine()
    {
        // Only a created engine is cached, so a null from TryCreateFromLanguage is retried on the
        // next call.
        if (engine != null) return engine;
        try { engine = OcrEngine.TryCreateFromLanguage(new Language("ja")); }
        catch (Exception ex) { Log.Write("OCR 엔진 생성 실패: " + ex.Message); }
        return engine;
    }

    /// <summary>The area around the cursor to OCR (cursor-centered CropDip x display scale, on-screen clamped).</summary>
    public static Rectangle CropRect(Native.POINT p)
    {
        double s = Native.ScaleAt(p);
        var bounds = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(p.X, p.Y)).Bounds;
        // At 150% scale the strip is 1080 x 255 px. Min then Max slides it inward near the edges.
        // On a monitor narrower than the strip, x lands on the left edge and Intersect trims the
        // rest.
        int w = (int)(CropDip.Width * s), h = (int)(CropDip.Height * s);
        int x = p.X - w / 2, y = p.Y - h / 2;
        x = Math.Max(bounds.Left, Math.Min(x, bounds.Right - w));
        y = Math.Max(bounds.Top, Math.Min(y, bounds.Bottom - h));
        return Rectangle.Intersect(new Rectangle(x, y, w, h), bounds);
    }

    /// <summary>The area around the cursor at native physical resolution (all monitors covered). null on failure.</summary>
    public static Bitmap? Capture(Rectangle crop)
    {
        Bitmap? bmp = null;
        try
        {
            // PArgb matches the format ToSoftwareBitmap locks with, so no conversion is needed
            // there. The caller owns the returned bitmap; a failed copy releases it here.
            bmp = new Bitmap(crop.Width, crop.Height, PixelFormat.Format32bppPArgb);
            using var g = Graphics.FromImage(bmp);
            g.CopyFromScreen(crop.X, crop.Y, 0, 0, crop.Size, CopyPixelOperation.SourceCopy);
            return bmp;
        }
        catch (Exception ex) { bmp?.Dispose(); Log.Write("화면 캡처 실패: " + ex.Message); return null; }
    }

    /// <summary>
    /// Invariant: Chars has exactly one entry per UTF-16 code unit of Text, so an index into Text
    /// is also an index into Chars.
    /// </summary>
    public sealed class Line
    {
        public Rectangle Box;
        public string Text = "";
        /// <summary>Approximate rect (screen coords) of each character (UTF-16 code unit) in <see cref="Text"/>; empty for characters from a space inserted between words.</summary>
        public List<Rectangle> Chars = new();
    }

    public sealed class Result
    {
        public Rectangle Crop;
        public List<Line> Lines = new();
        public DateTime Time = DateTime.Now;
    }

    /// <summary>
    /// This maps a rect from the upscaled image back to screen pixels. Floor on the origin and
    /// Ceiling on the size keep the word covered. With up = 2 and crop.X = 100, r.X = 51 gives 125.
    /// </summary>
    static Rectangle ToScreen(Windows.Foundation.Rect r, Rectangle crop, double up)
        => new((int)Math.Floor(crop.X + r.X / up), (int)Math.Floor(crop.Y + r.Y / up),
               (int)Math.Ceiling(r.Width / up), (int)Math.Ceiling(r.Height / up));

    public static async Task<Result?> Recognize(Bitmap image, Rectangle crop)
    {
        var engine = Engine();
        if (engine == null) return null;
        // Upscale small captures so the recognizer gets at least 2x the DIP size (capped at the engine's max image dimension).
        double up = 1;
        // This is physical pixels per DIP, taken from the crop width. At 100% scale, up is 2; at
        // 150%, it is about 1.33; at 200% and above, nothing is upscaled. A crop trimmed at a
        // monitor edge lowers dipScale. A factor of 1.05 or less is not worth upscaling, so it
        // falls back to 1 and the rects are not divided by it.
        double dipScale = crop.Width > 0 ? crop.Width / CropDip.Width : 1;
        if (dipScale < 2.0)
            up = Math.Min(2.0 / dipScale, (double)OcrEngine.MaxImageDimension / Math.Max(image.Width, image.Height));
        var src = image;
        if (up > 1.05)
        {
            src = new Bitmap((int)(image.Width * up), (int)(image.Height * up), PixelFormat.Format32bppPArgb);
            using var g = Graphics.FromImage(src);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(image, new Rectangle(0, 0, src.Width, src.Height));
        }
        else up = 1;
        try
        {
            OcrResult result = await engine.RecognizeAsync(ToSoftwareBitmap(src));
            var output = new Result { Crop = crop };
            foreach (var l in result.Lines)
            {
                var line = new Line();
                var sb = new StringBuilder();
                Rectangle bounds = Rectangle.Empty;
                foreach (var w in l.Words)
                {
                    string wt = w.Text;
                    if (string.IsNullOrEmpty(wt)) continue;
                    var r = ToScreen(w.BoundingRect, crop, up);
                    // Characters that don't need spaces between two words (kana etc.) concatenate; otherwise insert a space (Chars gets a "no rect" entry instead).
                    if (sb.Length > 0 && (!Jp.NoSpaceScript(sb[^1]) || !Jp.NoSpaceScript(wt[0])))
                    {
                        sb.Append(' ');
                        line.Chars.Add(Rectangle.Empty);
                    }
                    // Width is split per rune, so a surrogate pair counts as one character but
                    // still gets one Chars entry per UTF-16 unit. For example, a 90 px word of 3
                    // runes gives 30 px slices.
                    int nch = wt.EnumerateRunes().Count();
                    double charW = (double)r.Width / Math.Max(1, nch);
                    int ci = 0;
                    foreach (var rune in wt.EnumerateRunes())
                    {
                        var charRect = new Rectangle((int)(r.X + charW * ci), r.Y, (int)Math.Ceiling(charW), r.Height);
                        for (int k = 0; k < rune.Utf16SequenceLength; k++) line.Chars.Add(charRect);
                        ci++;
                    }
                    sb.Append(wt);
                    bounds = bounds.IsEmpty ? r : Rectangle.Union(bounds, r);
                }
                if (sb.Length == 0) continue;
                line.Text = sb.ToString();
                line.Box = bounds;
                output.Lines.Add(line);
            }
            return output;
        }
        catch (Exception ex) { Log.Write("OCR 실패: " + ex.Message); return null; }
        finally
        {
            if (!ReferenceEquals(src, image)) src.Dispose();
        }
    }

    static SoftwareBitmap ToSoftwareBitmap(Bitmap bmp)
    {
        var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
        var data = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
        try
        {
            int len = data.Stride * data.Height;
            var bytes = new byte[len];
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0, bytes, 0, len);
            if (data.Stride != bmp.Width * 4)
            {
                // Remove stride padding (raw buffers are assumed width*4 * height).
                var padded = new byte[bmp.Width * 4 * bmp.Height];
                for (int row = 0; row < bmp.Height; row++)
                    System.Buffer.BlockCopy(bytes, row * data.Stride, padded, row * bmp.Width * 4, bmp.Width * 4);
                bytes = padded;
            }
            // GDI+ stores PArgb pixels in memory as B, G, R, A bytes, which is Bgra8 with
            // premultiplied alpha.
            return SoftwareBitmap.CreateCopyFromBuffer(bytes.AsBuffer(),
                BitmapPixelFormat.Bgra8, bmp.Width, bmp.Height, BitmapAlphaMode.Premultiplied);
        }
        finally { bmp.UnlockBits(data); }
    }

    /// <summary>Offline word lookup: find the recognized line near the coordinates -> tokenize -> use the token's rect computed from its character positions.</summary>
    public static async Task<(string word, string reading, Rectangle rect, string line)?> WordAt(Result result, Native.POINT p)
    {
        var cursor = new System.Drawing.Point(p.X, p.Y);
        Line? line = null;
        int best = int.MaxValue;
        foreach (var l in result.Lines)
        {
            var box = l.Box;
            // Line boxes get 2 px of horizontal and 3 px of vertical slack. When several contain
            // the cursor, the one whose vertical center is nearest wins.
            box.Inflate(2, 3);
            if (!box.Contains(cursor)) continue;
            int centerDist = Math.Abs(box.Y + box.Height / 2 - p.Y);
            if (centerDist < best) { best = centerDist; line = l; }
        }
        if (line == null) return null;
        int idx = -1, nearIdx = -1, nearDist = int.MaxValue;
        // The first character whose rect, grown by 1 px sideways and 4 px vertically, contains the
        // cursor wins. Space entries are skipped, so idx never points at an inserted space.
        for (int i = 0; i < line.Chars.Count; i++)
        {
            Rectangle r = line.Chars[i];
            if (r.IsEmpty) continue;
            var hit = r;
            hit.Inflate(1, 4);
            if (hit.Contains(cursor)) { idx = i; break; }
            int d = Math.Abs(r.X + r.Width / 2 - p.X);
            if (d < nearDist) { nearDist = d; nearIdx = i; }
        }
        // If no character was hit, this takes the one with the nearest horizontal center, but only
        // within 8 screen px.
        if (idx < 0 && nearIdx >= 0 && nearDist <= 8) idx = nearIdx;
        if (idx < 0)
        {
            Log.Debug($"OCR 줄 '{line.Text}' 안에 커서 글자 없음");
            return null;
        }
        Log.Debug($"OCR 줄 '{line.Text}' 글자 {idx}");
        var w = await Yomi.WordAt(line.Text, idx);
        if (w == null) return null;
        var rect = line.Box; // token rect, united from its characters' rects; the line's box if it has none
        // S and E act as a half-open range of Text indexes. The check keeps out-of-range values
        // from indexing Chars.
        if (w.S >= 0 && w.E <= line.Chars.Count && w.E > w.S)
        {
            Rectangle u = Rectangle.Empty;
            for (int j = w.S; j < w.E; j++)
                if (!line.Chars[j].IsEmpty) u = u.IsEmpty ? line.Chars[j] : Rectangle.Union(u, line.Chars[j]);
            if (!u.IsEmpty) rect = u;
        }
        return (w.Text, w.Reading, rect, line.Text);
    }
}
