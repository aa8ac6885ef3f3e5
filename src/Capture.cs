using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;

namespace WordPeek;

/// <summary>
/// Scenes: the screen where a card was read, recorded to the account with the word, so the
/// web dictionary can show where each word was met.
/// </summary>
public sealed class Capture
{
    public static readonly Capture Shared = new();

    public event Action? Changed;

    public bool Enabled
    {
        get => Settings.Shared.Capture;
        set { Settings.Shared.Capture = value; Settings.Shared.Save(); Ui.Post(() => Changed?.Invoke()); }
    }

    /// <summary>Null when a scene can be recorded now, else the short reason it can't.</summary>
    public string? Blocker
    {
        get
        {
            if (!Enabled) return "꺼져 있어요";
            if (!Sync.Shared.IsLoggedIn) return "로그인하면 저장돼요";
            var app = Native.ForegroundAppName();
            return Sync.Shared.BlockedApps.Contains(app) ? $"{app}: 저장하지 않는 앱이에요" : null;
        }
    }

    /// <summary>The monitor under a point at its native resolution; owns its bitmap.</summary>
    public sealed class Snapshot(Bitmap image, Rectangle bounds, Point cursor, string app) : IDisposable
    {
        public Bitmap Image { get; } = image;
        /// <summary>The monitor's place on the screen, to move screen points into the image.</summary>
        public Rectangle Bounds { get; } = bounds;
        /// <summary>The point, in image pixels.</summary>
        public Point Cursor { get; } = cursor;
        public string App { get; } = app;
        public void Dispose() => Image.Dispose();
    }

    /// <summary>Taken before the card covers the screen; null when the screen can't be read.</summary>
    public Snapshot? Take(Native.POINT p)
    {
        var bounds = System.Windows.Forms.Screen.FromPoint(new Point(p.X, p.Y)).Bounds;
        var image = Ocr.Capture(bounds);
        return image is null ? null
            : new Snapshot(image, bounds, new Point(p.X - bounds.X, p.Y - bounds.Y), Native.ForegroundAppName());
    }

    /// <summary>Sends the scene in the background; the snapshot is disposed when done.</summary>
    public void Record(Snapshot snap, string word, List<string> kanji, string source, Rectangle? underline, string reading)
    {
        _ = Task.Run(async () =>
        {
            using (snap)
                try
                {
                    using var png = new MemoryStream();
                    snap.Image.Save(png, ImageFormat.Png);
                    var line = underline is { } u ? $"{u.X - snap.Bounds.X},{u.Y - snap.Bounds.Y},{u.Width},{u.Height}" : "";
                    using var form = new MultipartFormDataContent
                    {
                        { new ByteArrayContent(png.ToArray()) { Headers = { ContentType = new("image/png") } }, "image", "scene.png" },
                        { new StringContent(word), "word" },
                        { new StringContent(reading), "reading" },
                        { new StringContent(string.Concat(kanji)), "kanji" },
                        { new StringContent(source), "source" },
                        { new StringContent(snap.App), "app" },
                        { new StringContent(snap.Cursor.X.ToString()), "x" },
                        { new StringContent(snap.Cursor.Y.ToString()), "y" },
                        { new StringContent(line), "underline" },
                    };
                    var r = await Sync.Shared.Request("/api/jp/scenes", form);
                    if (r.Status != 200) Log.Write($"장면 저장 실패 ({r.Status})");
                }
                catch (Exception e) { Log.Write("장면 저장 실패: " + e.Message); }
        });
    }
}
