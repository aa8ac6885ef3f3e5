/*
 * Turns global mouse and keyboard hook events into Japanese dictionary lookups: a card window for
 * drag or double-click selections, and a small reading tip while Alt is held over text. Every hook
 * event is queued onto the WPF dispatcher, so the handlers and the fields they share (lastShown,
 * hoverWord, hoverRegion, lastOCR and the token counters) are used on one thread. A drag release
 * waits briefly, then reads the selection through UI Automation, falls back to copying if that is
 * enabled, and shows cards. Alt-hover hit-tests text with UI Automation and falls back to OCR.
 * Tokens let a newer event discard a slower async result, and cards that stay up for long enough
 * are recorded for a logged-in user.
 */
using System.Drawing;

namespace WordPeek;

/// Ties everything together: hooks → grab → dictionary → card / flashcard.
public sealed class AppController : IDisposable
{
    private readonly Settings st = Settings.Shared;
    private readonly Hooks hooks;
    private readonly Tray tray;
    private readonly CardWindow cards = new();
    private readonly TipWindow tip = new();
    private readonly SettingsWindow settings;
    /// <summary>
    /// Captured when the controller is built, so a WPF Application must already exist; every hook
    /// handler below is marshalled onto this dispatcher.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher ui = System.Windows.Application.Current.Dispatcher;

    /// <summary>
    /// Each setter saves the shared settings at once and refreshes the tray. Turning lookups off
    /// also hides any open card, so nothing stays on screen while the app is disabled.
    /// </summary>
    public bool Enabled { get => st.Enabled; set { st.Enabled = value; st.Save(); if (!value) cards.HideIfVisible(); tray.Refresh(); } }
    public bool UseCopy { get => st.UseCopy; set { st.UseCopy = value; st.Save(); tray.Refresh(); } }
    public bool ShowYomi { get => st.ShowYomi; set { st.ShowYomi = value; st.Save(); cards.ShowYomi = value; tray.Refresh(); } }
    public bool HoverYomi { get => st.HoverYomi; set { st.HoverYomi = value; st.Save(); if (!value) HideTip(); tray.Refresh(); } }

    public AppController()
    {
        Updater.CleanupOld();
        // Reading Dict.Shared here forces it to be created at startup rather than during the first
        // lookup from a hook event.
        _ = Dict.Shared;                  // build the dictionary off the input path
        cards.ShowYomi = st.ShowYomi;
        settings = new SettingsWindow(this);
        hooks = new Hooks();
        tray = new Tray(this);

        Sync.Shared.Changed += () => { tray.Refresh(); settings.Refresh(); };
        Updater.Shared.Changed += () => settings.Refresh();
        Capture.Shared.Changed += () => { tray.Refresh(); settings.Refresh(); };
        // BeginInvoke only queues the handler, so the hook callback returns without waiting for
        // the lookup work.
        hooks.MouseDown += (p, n) => ui.BeginInvoke(() => OnMouseDown(p, n));
        hooks.MouseUp += (p, n) => ui.BeginInvoke(() => OnMouseUp(p, n));
        hooks.MouseMove += (p, d) => ui.BeginInvoke(() => OnMouseMove(p, d));
        hooks.Other += () => ui.BeginInvoke(OnOther);
        hooks.AltDown += () => ui.BeginInvoke(OnAltDown);
        hooks.AltUp += () => ui.BeginInvoke(OnAltUp);
        hooks.KeyDown += vk => ui.BeginInvoke(() => OnKeyDown(vk));
        // AltClick answers synchronously: it claims the click only while a tip is visible and a
        // hovered word is held. The card opening itself is queued.
        hooks.AltClick = p =>
        {
            if (tip.IsVisible && hoverWord is { } w)
            {
                ui.BeginInvoke(() => ShowHoverCards(w, p));
                return true;
            }
            return false;
        };

        // When the user is logged in, sync runs after 1 s if AutoSync is on, and the update check
        // runs after 4 s. A first run without login instead opens Settings after 0.8 s.
        if (Sync.Shared.IsLoggedIn)
        {
            if (st.AutoSync) Later(1.0, () => Sync.Shared.SyncNow());
            Later(4.0, () => Updater.Shared.CheckAndOffer(manual: false));
        }
        else Later(0.8, () => settings.Show());

        // Repeats sync and the update check every 12 hours, re-checking login and AutoSync on each
        // tick.
        syncTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromHours(12) };
        syncTimer.Tick += (_, _) =>
        {
            if (Sync.Shared.IsLoggedIn && st.AutoSync) Sync.Shared.SyncNow();
            if (Sync.Shared.IsLoggedIn) Updater.Shared.CheckAndOffer(manual: false);
        };
        syncTimer.Start();

        if (!Ocr.Available) Log.Write("일본어 OCR 언어 팩 없음: Alt 읽기는 UI 자동화로 글자 위치를 주는 앱에서만 동작");
        Log.Debug($"시작 {Settings.UserAgent}");
    }

    /// <summary>
    /// A one-shot delay: the timer stops itself before running the action, so the action runs once,
    /// on the UI thread.
    /// </summary>
    private void Later(double sec, Action a)
    {
        var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(sec) };
        t.Tick += (_, _) => { t.Stop(); a(); };
        t.Start();
    }

    public void OpenSettings() => settings.Show();
    public void OpenWeb() => Sync.OpenUrl(Sync.Shared.Server + "/dict/jp/");
    public void CheckUpdate()
    {
        if (Sync.Shared.IsLoggedIn) Updater.Shared.CheckAndOffer(manual: true);
        else settings.Show();
    }
    public void SyncNow() { if (Sync.Shared.IsLoggedIn) Sync.Shared.SyncNow(); else settings.Show(); }
    public void Quit() { settings.AllowClose = true; System.Windows.Application.Current.Shutdown(); }

    /// Tray action: look up whatever is on the clipboard.
    public void TestClipboard()
    {
        var text = "";
        // A clipboard failure is swallowed and the text stays empty. It is still passed on with
        // force set, so a failed lookup gives an audible beep.
        try { if (System.Windows.Clipboard.ContainsText()) text = System.Windows.Clipboard.GetText(); } catch { }
        _ = Present(text, Native.Cursor(), force: true);
    }

    /// <summary>
    /// Tests a physical screen point against the tip, the cards and the settings window, so
    /// hovering over the app's own windows starts no lookup.
    /// </summary>
    private bool OurWindowAt(Native.POINT p)
    {
        var pt = new System.Drawing.Point(p.X, p.Y);
        if (tip.IsVisible && tip.PhysicalRect.Contains(pt)) return true;
        if (cards.IsVisible && cards.PhysicalRect.Contains(pt)) return true;
        if (settings.IsVisible)
        {
            try
            {
                // If the settings handle or its rectangle cannot be read, the point is treated as
                // outside the window.
                Native.GetWindowRect(new System.Windows.Interop.WindowInteropHelper(settings).Handle, out var r);
                if (System.Drawing.Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom).Contains(pt))
                    return true;
            }
            catch { }
        }
        return false;
    }

    /// <summary>
    /// Rectangle is a struct, so Inflate changes only the copy that is returned. Negative amounts
    /// shrink it.
    /// </summary>
    private static Rectangle Inflated(Rectangle r, int dx, int dy) { r.Inflate(dx, dy); return r; }
    /// <summary>
    /// Builds a square of side 2×half centred on p. For example, p=(100,50) with half=24 gives
    /// (76,26,48,48).
    /// </summary>
    private static Rectangle Around(Native.POINT p, int half) => new(p.X - half, p.Y - half, half * 2, half * 2);

    /// <summary>
    /// A press inside a visible card leaves the card and lastShown alone so the card stays usable.
    /// Any other press dismisses it and forgets it.
    /// </summary>
    private void OnMouseDown(Native.POINT p, int clicks)
    {
        downPoint = p;
        dragged = false;
        HideTip();
        lastOCR = null;
        if (cards.IsVisible && cards.PhysicalRect.Contains(p.X, p.Y)) return;
        cards.HideIfVisible();
        lastShown = null;
    }

    private void OnMouseMove(Native.POINT p, bool buttonDown)
    {
        if (buttonDown)
        {
            // A drag needs more than 6 px on either axis. Moving from (100,100) to (107,100)
            // counts; moving to (106,106) does not.
            if (Math.Abs(p.X - downPoint.X) > 6 || Math.Abs(p.Y - downPoint.Y) > 6) dragged = true;
            return;
        }
        var pt = new System.Drawing.Point(p.X, p.Y);
        if (cards.IsVisible)
        {
            HideTip();
            // The card stays while the cursor is within 48 px of the card or of the word's region,
            // so moving from the word to the card does not close it.
            var area = Inflated(cards.PhysicalRect, 48, 48);
            if (lastShown is { } l) area = Rectangle.Union(area, Inflated(l.region, 48, 48));
            if (!area.Contains(pt)) cards.HideIfVisible();
            return;
        }
        // Just left the card we dismissed — re-show it under the cursor.
        if (Enabled && lastShown is { } last && Inflated(last.region, 24, 24).Contains(pt))
        {
            // The reshowing flag keeps overlapping Reshow calls from starting while one is still
            // awaiting.
            if (!reshowing) _ = Reshow(last, p);
            return;
        }
        if (HoverYomi && Enabled && hooks.AltHeld)
        {
            HoverMoved(p);
            return;
        }
        if (tip.IsVisible) HideTip();
    }

    // Only repeat if the app still reports the same selection text.
    private async Task Reshow((string text, List<Kanji> kanji, int total, Rectangle region) l, Native.POINT p)
    {
        reshowing = true;
        try
        {
            // A word the user Alt-hovered has no drag selection to re-read; showing it again is the point.
            if (!lastShownIsHover)
            {
                // Only a different selection cancels. A null result means the app gave no answer,
                // and the card is shown again anyway.
                var cur = await Uia.Selection();
                if (cur != null && cur != l.text) { lastShown = null; return; }
            }
            // State is checked again after the await, because a card may have opened or lastShown
            // may have changed in the meantime.
            if (cards.IsVisible || lastShown is not { } now || now.text != l.text) return;
            HideTip();
            var yomi = ShowYomi ? await Yomi.Fetch(Yomi.DisplayText(l.text).Text) : null;
            cards.Show(l.kanji, l.total, l.text, yomi, p, context: lastShownIsHover ? null : l.text);
        }
        finally { reshowing = false; }
    }

    private void OnMouseUp(Native.POINT p, int clicks)
    {
        if (!Enabled) return;
        if (cards.IsVisible && cards.PhysicalRect.Contains(p.X, p.Y)) return;
        // Only a drag or a double-click (clicks ≥ 2) leads to a lookup.
        if (!dragged && clicks < 2) return;
        dragged = false;
        // Each qualifying release bumps grabToken. The delayed grab runs only if no later release
        // arrives within 0.12 s, so a triple-click reads once.
        var token = ++grabToken;
        Later(0.12, () => { if (token == grabToken) _ = Grab(p); });
    }

    /// <summary>
    /// Any other hook event dismisses both windows and drops the reshow and OCR state.
    /// </summary>
    private void OnOther()
    {
        cards.HideIfVisible();
        HideTip();
        lastShown = null;
        lastOCR = null;
    }

    private void OnKeyDown(int vk)
    {
        // Any key forgets lastShown, which prevents a reshow; only Escape actually hides the
        // cards.
        lastShown = null;
        HideTip();
        if (vk == Native.VK_ESCAPE) cards.HideIfVisible();
    }

    private void OnAltDown()
    {
        if (!HoverYomi || !Enabled) return;
        hoverPoint = Native.Cursor();
        hoverMovedAt = DateTime.Now;          // hold-still alone shows the reading
        hoverTimer?.Stop(); hoverTimer = null;
        // The immediate flag skips the idle check, so pressing Alt over still text shows the
        // reading after 0.12 s.
        ScheduleHover(0.12, immediate: true); // the Alt press is itself the click
    }
    private void OnAltUp()
    {
        hoverTimer?.Stop(); hoverTimer = null;
        HideTip();
        lastOCR = null;
        // Bumping ocrToken makes any OCR still in flight discard its result when it returns.
        ocrToken++;
    }

    private async Task Grab(Native.POINT p)
    {
        var text = await Uia.Selection();
        if (text != null) { await Present(text, p, force: false); return; }
        if (!UseCopy) return;
        text = await Uia.ViaCopy();
        if (text != null) await Present(text, p, force: false);
    }

    private async Task Present(string text, Native.POINT p, bool force)
    {
        // Lookup is limited to CardWindow.MaxCards. An empty result hides the card and clears
        // lastShown so nothing can reshow.
        var (found, total) = Dict.Shared.Lookup(text, CardWindow.MaxCards);
        if (found.Count == 0)
        {
            cards.HideIfVisible();
            lastShown = null;
            // Only forced lookups from the clipboard beep; a selection with no match stays silent.
            if (force) System.Media.SystemSounds.Beep.Play();
            return;
        }
        // The reading is fetched whether or not ShowYomi is on, because the capture below also
        // records it.
        var yomi = await Yomi.Fetch(Yomi.DisplayText(text).Text);
        HideTip();
        var snap = Capture.Shared.Take(p);
        cards.Show(found, total, text, yomi, p, context: text);
        ScheduleCapture(snap, text, found.Select(k => k.J).ToList(), "drag", null, yomi?.Reading ?? "");
        // Anchor the region to the real selection when the app reports it.
        var near = Around(p, 24);
        var region = near;
        // The app's selection bounds are used only when the cursor lies within 200 px of them.
        // Otherwise the reshow region stays the 48 px square around the cursor.
        if (await Uia.SelectionBounds() is { } b && Inflated(b, 200, 200).Contains(p.X, p.Y))
            region = Rectangle.Union(b, near);
        lastShown = (text, found, total, region);
        lastShownIsHover = false;
    }

    private async void ShowHoverCards((string text, string reading, Rectangle? rect) w, Native.POINT p)
    {
        var (found, total) = Dict.Shared.Lookup(w.text, CardWindow.MaxCards);
        if (found.Count == 0) return;
        // HideTip clears hoverContext, so it is saved first and restored at the end for the cards
        // that follow.
        var ctx = hoverContext;
        HideTip();
        await Task.Delay(40);
        var snap = Capture.Shared.Take(p);
        var yomi = ShowYomi ? await Yomi.Fetch(Yomi.DisplayText(w.text).Text) : null;
        cards.Show(found, total, w.text, yomi, p, ctx);
        ScheduleCapture(snap, w.text, found.Select(k => k.J).ToList(), "hover", w.rect, w.reading);
        var region = Around(p, 24);
        if (w.rect is Rectangle b) region = Rectangle.Union(region, b);
        lastShown = (w.text, found, total, region);
        lastShownIsHover = true;
        hoverContext = ctx;
    }

    // Screenshot of where it appeared plus the locator — for the blocklist and future browsing.
    private void ScheduleCapture(Capture.Snapshot snap, string word, List<string> kanji, string source, Rectangle? underline, string reading)
    {
        // Only one capture can be pending. A newer card stops the older timer and disposes its
        // snapshot, and a logged-out user's snapshot is disposed at once.
        captureTimer?.Stop(); captureTimer = null;
        pendingSnap?.Dispose();
        pendingSnap = snap;
        if (!Sync.Shared.IsLoggedIn) { pendingSnap?.Dispose(); pendingSnap = null; return; }
        var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(CaptureDwell) };
        t.Tick += (_, _) =>
        {
            t.Stop();
            // ReferenceEquals keeps a stale timer from clearing a newer one.
            if (ReferenceEquals(captureTimer, t)) captureTimer = null;
            var pending = pendingSnap;
            pendingSnap = null;
            // A capture is recorded only if the same word's card is still up after CaptureDwell
            // seconds. Otherwise the image is dropped.
            if (!cards.IsVisible || lastShown?.text != word) { pending?.Dispose(); return; }
            if (Capture.Shared.Blocker == null && pending != null) Capture.Shared.Record(pending, word, kanji, source, underline, reading);
            else
            {
                // App-level blocklist: keep the word, drop the image.
                pending?.Dispose();
                Sync.Shared.AddWord(word, reading: reading, app: Native.ForegroundAppName());
            }
        };
        captureTimer = t;
        t.Start();
    }

    private void HoverMoved(Native.POINT p)
    {
        hoverPoint = p;
        hoverMovedAt = DateTime.Now;
        // Leaving the current tip's region hides the tip even before the next lookup fires.
        if (hoverRegion is { } r && !r.Contains(p.X, p.Y)) HideTip();
        // While waiting, a new dwell doesn't start: the pending check settles it.
        if (hoverTimer == null) ScheduleHover(HoverDwell, immediate: false);
    }

    private void ScheduleHover(double sec, bool immediate)
    {
        // Clamped to at least 0.01 s, so a tiny or negative remainder still gives a valid
        // interval.
        var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Max(0.01, sec)) };
        t.Tick += (_, _) =>
        {
            t.Stop();
            if (ReferenceEquals(hoverTimer, t)) hoverTimer = null;
            if (!immediate)
            {
                var idle = (DateTime.Now - hoverMovedAt).TotalSeconds;
                // If the cursor moved too recently, the timer waits only for the rest of the
                // dwell. For example, moving 0.10 s ago leaves idle 0.10 < 0.23, so it reschedules
                // for 0.15 s.
                if (idle < HoverDwell - 0.02) { ScheduleHover(HoverDwell - idle, immediate: false); return; }
            }
            _ = HoverFire();
        };
        hoverTimer = t;
        t.Start();
    }

    /// <summary>
    /// Checked again after every await, because Alt may have been released or a card opened
    /// meanwhile.
    /// </summary>
    private bool StillHovering() =>
        HoverYomi && Enabled && hooks.AltHeld && !cards.IsVisible;

    private async Task HoverFire()
    {
        if (!StillHovering()) return;
        var p = hoverPoint;
        // A cursor still inside the shown tip's region keeps that tip and starts no new lookup.
        if (hoverRegion is { } r && r.Contains(p.X, p.Y)) return;
        if (OurWindowAt(p)) return;
        var hit = await Uia.HitAt(p);
        if (!StillHovering()) return;
        if (hit != null)
        {
            // yomiToken rises with each reading fetch, so only the newest fetch may show a tip.
            var tk = ++yomiToken;
            var word = (await Yomi.Fetch(hit.Text, hit.Index))?.Word;
            if (tk != yomiToken || !StillHovering()) return;
            if (word != null)
            {
                Rectangle? rect = null;
                // The word's bounds are used only when the cursor is within 120 px of them;
                // otherwise the tip is placed by the cursor alone.
                if (await Uia.Bounds(hit, word.S, word.E) is { } b && Inflated(b, 120, 120).Contains(p.X, p.Y))
                    rect = b;
                if (tk != yomiToken || !StillHovering()) return;
                // The full hit text is passed as context only when the hit has an index into it.
                ShowTip(word.Text, word.Reading, rect, p, hit.Index >= 0 ? hit.Text : null);
                return;
            }
        }
        // UIA can't see inside this app (browsers, images) — fall back to OCR.
        await HoverOcr(p);
    }

    // Small region around the cursor, recognised with Windows OCR.
    private async Task HoverOcr(Native.POINT p)
    {
        if (!Ocr.Available) { ShowOcrHint(); return; }
        // A fresh-enough read still covers the cursor: reuse it rather than recapturing.
        if (lastOCR is { } last && (DateTime.Now - last.Time).TotalSeconds < 3
            && Inflated(last.Crop, -40, -20).Contains(p.X, p.Y))
        {
            await ApplyOcr(last, p);
            return;
        }
        var rect = Ocr.CropRect(p);
        using var img = Ocr.Capture(rect);
        if (img == null) return;
        var tk = ++ocrToken;
        var began = DateTime.Now;
        var r = await Ocr.Recognize(img, rect);
        if (tk != ocrToken || r == null) return;
        Log.Debug($"OCR {(DateTime.Now - began).TotalMilliseconds:F0}ms, 줄 {r.Lines.Count}개");
        lastOCR = r;
        // Recognition takes time, so the live cursor is read again, and the result is applied only
        // if it still lies inside the crop.
        var now = Native.Cursor();
        if (!StillHovering() || !r.Crop.Contains(now.X, now.Y)) return;   // cursor moved on
        await ApplyOcr(r, now);
    }

    private async Task ApplyOcr(Ocr.Result r, Native.POINT p)
    {
        var tk = ++yomiToken;
        var w = await Ocr.WordAt(r, p);
        if (tk != yomiToken || !StillHovering()) return;
        // Text was recognised but no word is under the cursor, so any earlier tip is hidden.
        if (w == null) { HideTip(); return; }
        ShowTip(w.Value.word, w.Value.reading, w.Value.rect, p, w.Value.line);
    }

    private void ShowOcrHint()
    {
        // The dialog is offered once per run. Answer index 0, the first button, opens the Windows
        // language settings page.
        if (ocrHintShown) return;
        ocrHintShown = true;
        // Offering to open Settings first: the language pack is an easy thing to get wrong.
        if (Dialog.Ask("일본어 글자 인식을 쓸 수 없어요",
            "Alt 키를 누른 채 올려 이미지·브라우저 속 글의 읽기를 보려면 " +
            "윈도우의 일본어 언어 팩(광학 문자 인식)이 필요해요. " +
            "기기 안에서만 처리하고 저장하거나 보내지 않아요.\n\n" +
            "설정 → 시간 및 언어 → 언어 및 지역 → 언어 추가 → 日本語 를 설치한 뒤 " +
            "WordPeek 를 다시 실행해 주세요.",
            "언어 설정 열기", "나중에") == 0)
            Sync.OpenUrl("ms-settings:regionlanguage");
    }

    private void ShowTip(string word, string reading, Rectangle? rect, Native.POINT p, string? context)
    {
        hoverWord = (word, reading, rect);
        hoverContext = context;
        hooks.MarkAltUsed();
        var near = Around(p, 14);
        // The hover region joins a 28 px square around the cursor with the word's bounds grown by
        // 4 px. Leaving it hides the tip.
        var region = rect is Rectangle rr ? Rectangle.Union(near, Inflated(rr, 4, 4)) : near;
        tip.Show(word, reading, null, near: rect, p: p);
        hoverRegion = region;
        // The gloss comes from the dictionary; while it is on its way the card keeps the reading below it.
        _ = Yomi.Gloss(word).ContinueWith(t =>
        {
            // The continuation runs on the UI context, and the gloss is applied only if the tip
            // still shows the same word.
            if (t.Result != null && hoverWord?.text == word) tip.SetGloss(t.Result, word);
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Clearing hoverWord also makes AltClick decline later clicks, and clearing hoverRegion lets
    /// the next hover look up again.
    /// </summary>
    private void HideTip() { tip.HideIfVisible(); hoverRegion = null; hoverWord = null; hoverContext = null; }

    public void Dispose()
    {
        hooks.Dispose();
        tray.Dispose();
        pendingSnap?.Dispose();
    }

    // MARK: state

    // Hover-to-lookup (Alt) — distinct from the drag-selection card.
    private Native.POINT hoverPoint;
    private Native.POINT downPoint;
    private (string text, string reading, Rectangle? rect)? hoverWord;
    private string? hoverContext;                 // the text around the hovered word, if the app gave it
    private Rectangle? hoverRegion;
    private Ocr.Result? lastOCR;                  // the surface read under the cursor
    private bool ocrHintShown;                    // one offer to open the language settings per run
    private bool dragged;
    /// <summary>
    /// Text, matches, total and screen region of the last card, used for reshowing it and for
    /// checking a pending capture.
    /// </summary>
    private (string text, List<Kanji> kanji, int total, Rectangle region)? lastShown;
    private bool lastShownIsHover;
    private bool reshowing;
    private System.Windows.Threading.DispatcherTimer? hoverTimer, captureTimer;
    private readonly System.Windows.Threading.DispatcherTimer syncTimer;
    private DateTime hoverMovedAt = DateTime.MinValue;
    /// <summary>
    /// Counters compared after each await, so a result from an older request is dropped.
    /// </summary>
    private int ocrToken, yomiToken, grabToken;
    private Capture.Snapshot? pendingSnap;

    /// <summary>
    /// Also the length of the idle check in ScheduleHover, which allows a 0.02 s tolerance.
    /// </summary>
    public const double HoverDwell = 0.25;      // seconds a cursor must rest before the Alt card appears
    public const double CaptureDwell = 3.0;      // seconds a card must stay up before it is recorded
}
