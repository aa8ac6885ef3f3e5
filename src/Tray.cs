/*
 * Owns a WinForms NotifyIcon and its context menu, which reflect AppController toggles and the
 * state of Sync, Capture, Ocr and Dict. Menu items either call AppController actions or flip
 * flags, but labels and check marks change only in Refresh. Refresh runs when the tray is
 * constructed and again each time the menu opens, and it is public. Icons are loaded per mascot
 * from embedded resources and then cached. Dispose hides the icon before disposing it and the
 * menu.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace WordPeek;

/// <summary>
/// The tray icon: a menu and, on left click, the settings window. The icon shows the
/// mascot the account is running (<see cref="Sync.Mascot"/>); it is reloaded whenever
/// <see cref="Refresh"/> sees a different mascot. Icons come from the embedded
/// resources <c>tray-&lt;mascot&gt;.ico</c>.
/// </summary>
public sealed class Tray : IDisposable
{
    private readonly AppController app;
    private readonly NotifyIcon icon = new();
    private readonly ContextMenuStrip menu = new();
    /// <summary>
    /// Keyed by mascot name, fallback icons included, so a missing resource is looked up only once
    /// for the tray's lifetime.
    /// </summary>
    private readonly Dictionary<string, Icon> icons = new();
    /// <summary>
    /// Compared with Sync.Mascot in Refresh; the tray icon is reloaded only when the two differ.
    /// Null until the first Refresh, so that one loads an icon even when there is no mascot.
    /// </summary>
    private string? shownMascot;

    /// <summary>
    /// These items are kept as fields because Refresh rewrites their text, check mark or enabled
    /// state. The other items are built inline in the list below.
    /// </summary>
    private readonly ToolStripMenuItem enabledItem, copyItem, yomiItem, hoverItem,
        captureItem, accountItem, syncInfoItem, syncNowItem, ocrItem, countItem;

    public Tray(AppController app)
    {
        this.app = app;

        // A toggle only flips the controller's property, and its check mark updates on the next
        // Refresh, which runs when the menu next opens.
        enabledItem = Item("드래그하면 한자 카드 보기", () => { app.Enabled = !app.Enabled; });
        copyItem = Item("선택을 못 읽으면 Ctrl+C로 가져오기", () => { app.UseCopy = !app.UseCopy; });
        yomiItem = Item("드래그한 글의 읽기(히라가나) 보기", () => { app.ShowYomi = !app.ShowYomi; });
        hoverItem = Item("Alt 키를 누른 채 마우스를 올리면 그 단어의 읽기 보기 (Alt+클릭은 한자 카드)", () => { app.HoverYomi = !app.HoverYomi; });
        // Left empty here because Refresh writes its text, adding the capture blocker reason when
        // there is one.
        captureItem = Item("", () => { Capture.Shared.Enabled = !Capture.Shared.Enabled; });
        // Disabled items serve as plain text rows for account, sync and dictionary info.
        accountItem = Item("");
        accountItem.Enabled = false;
        syncInfoItem = Item("");
        syncInfoItem.Enabled = false;
        syncNowItem = Item("지금 동기화", app.SyncNow);
        ocrItem = Item("", app.OpenSettings);
        countItem = Item("");
        countItem.Enabled = false;

        menu.Items.AddRange(new ToolStripItem[]
        {
            enabledItem,
            copyItem,
            yomiItem,
            hoverItem,
            captureItem,
            new ToolStripSeparator(),
            accountItem,
            syncInfoItem,
            syncNowItem,
            Item("업데이트 확인…", app.CheckUpdate),
            Item("설정·로그인…", app.OpenSettings),
            new ToolStripSeparator(),
            Item("클립보드 글자로 시험 보기", app.TestClipboard),
            ocrItem,
            Item("웹 사전 열기", app.OpenWeb),
            new ToolStripSeparator(),
            countItem,
            Item("WordPeek 종료", app.Quit),
        });

        // Refreshing before display makes the menu reflect changes made elsewhere, for example in
        // the settings window.
        menu.Opening += (_, _) =>
        {
            Refresh();
            // Popup menus dismiss when another window takes the foreground.
            Native.SetForegroundWindow(menu.Handle);
        };

        icon.ContextMenuStrip = menu;
        icon.Text = "WordPeek";
        // Left click opens settings, and right click shows the menu through ContextMenuStrip.
        icon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
                app.OpenSettings();
        };
        Refresh();
        icon.Visible = true;
    }

    /// <summary>
    /// Without a click action the item does nothing when chosen.
    /// </summary>
    private static ToolStripMenuItem Item(string text, Action? click = null)
    {
        var item = new ToolStripMenuItem(text);
        if (click is not null)
            item.Click += (_, _) => click();
        return item;
    }

    /// <summary>
    /// A missing resource (null stream) and a load exception both fall back to the stock
    /// application icon, which is cached under the mascot name too.
    /// </summary>
    private Icon LoadIcon(string mascot)
    {
        if (icons.TryGetValue(mascot, out var cached))
            return cached;
        Icon result;
        try
        {
            using var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream($"tray-{mascot}.ico");
            // The .ico may hold several sizes, and this constructor picks the image closest to
            // 32×32.
            result = stream is not null ? new Icon(stream, 32, 32) : SystemIcons.Application;
        }
        catch
        {
            result = SystemIcons.Application;
        }

        icons[mascot] = result;
        return result;
    }

    public void Refresh()
    {
        var sync = Sync.Shared;
        // String comparison is by value, so the icon is reassigned only when the mascot name
        // changes, and names seen before come from the cache.
        if (shownMascot != sync.Mascot)
        {
            shownMascot = sync.Mascot;
            icon.Icon = LoadIcon(shownMascot);
        }

        enabledItem.Checked = app.Enabled;
        copyItem.Checked = app.UseCopy;
        yomiItem.Checked = app.ShowYomi;
        hoverItem.Checked = app.HoverYomi;
        var capture = Capture.Shared;
        captureItem.Checked = capture.Enabled;
        // The blocker reason is appended only while capture is on.
        captureItem.Text = "한자 카드가 3초 넘게 떠 있으면 화면을 찍어 계정에 저장 (웹 사전의 '찾아본 장면')"
            + (capture.Enabled && capture.Blocker is { } why ? " — " + why : "");
        accountItem.Text = sync.IsLoggedIn ? "계정: " + sync.UserName : "로그인 안 함 (설정에서 로그인)";
        syncInfoItem.Text = sync.Busy ? "동기화 중…" : "마지막 동기화: " + sync.LastSyncText;
        // Manual sync is offered only to a logged-in account with no sync already running.
        syncNowItem.Enabled = sync.IsLoggedIn && !sync.Busy;
        ocrItem.Text = Ocr.Available
            ? "일본어 글자 인식(Alt 읽기): 사용 가능"
            : "⚠ 일본어 언어 팩 없음 — Alt 읽기에 필요, 설정 열기…";
        countItem.Text = $"사전 {Dict.Shared.Count}자(상용 + 상용 외 빈출) · {Dict.Shared.SourceName}";
        icon.Text = sync.IsLoggedIn ? $"WordPeek · {sync.UserName}" : "WordPeek · 로그인 안 함";
    }

    public void Dispose()
    {
        // The icon is hidden first so it is taken out of the notification area before disposal.
        icon.Visible = false;
        icon.Dispose();
        menu.Dispose();
    }
}
