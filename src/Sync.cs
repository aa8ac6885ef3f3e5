using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace WordPeek;

/// <summary>
/// The account service: the session, the account's name and mascot, its study progress and
/// the apps whose screens are never recorded. The session lives in Settings, so a restart
/// stays logged in; progress and blocked apps come with each sync.
/// </summary>
public sealed class Sync
{
    public static readonly Sync Shared = new();

    /// <summary>Cookies are off: the session cookie is set by hand on each request.</summary>
    readonly HttpClient http = new(new HttpClientHandler { UseCookies = false }) { Timeout = TimeSpan.FromSeconds(30) };
    readonly Settings st = Settings.Shared;
    Dictionary<string, string> progress = new();
    DateTime? lastSync;

    public event Action? Changed;
    void Fire() => Ui.Post(() => Changed?.Invoke());

    public string Server => st.Server.TrimEnd('/');
    public string? Token => st.Token;
    public bool IsLoggedIn => !string.IsNullOrEmpty(st.Token);
    public string UserName => st.UserName;
    public string Mascot => st.Mascot;
    public bool Busy { get; private set; }
    public List<string> BlockedApps { get; private set; } = new();
    public string LastSyncText => lastSync is { } t ? t.ToString("yyyy-MM-dd HH:mm") : "아직 안 함";

    /// <summary>
    /// A GET, or a POST of the body (JSON, or the HttpContent given), with the session cookie.
    /// A connection failure throws; any answer, error or not, is returned.
    /// </summary>
    public async Task<(int Status, byte[] Data)> Request(string path, object? body = null, HttpClient? http = null)
    {
        using var req = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, Server + path);
        if (body is not null)
            req.Content = body as HttpContent ?? new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        if (Token is { } tok) req.Headers.TryAddWithoutValidation("Cookie", "braberia_session=" + tok);
        using var resp = await (http ?? this.http).SendAsync(req);
        return ((int)resp.StatusCode, await resp.Content.ReadAsByteArrayAsync());
    }

    /// <summary>The server's own message for a failed call, else its status.</summary>
    static string ErrorOf((int Status, byte[] Data) r)
    {
        try
        {
            using var j = JsonDocument.Parse(r.Data);
            if (j.RootElement.TryGetProperty("detail", out var d) && d.ValueKind == JsonValueKind.String) return d.GetString()!;
        }
        catch { }
        return $"서버 오류 ({r.Status})";
    }

    static string Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    /// <summary>Null when logged in, else the message to show under the login fields.</summary>
    public async Task<string?> Login(string id, string password)
    {
        if (id.Trim().Length == 0 || password.Length == 0) return "아이디와 비밀번호를 입력해 주세요.";
        try
        {
            var r = await Request("/api/auth/login", new { id = id.Trim(), password });
            if (r.Status != 200) return ErrorOf(r);
            using var j = JsonDocument.Parse(r.Data);
            st.Token = Text(j.RootElement, "token");
            st.UserName = Text(j.RootElement, "name");
            st.Mascot = Text(j.RootElement, "mascot");
            st.Save();
            Fire();
            return null;
        }
        catch (Exception e) { return "연결 실패: " + e.Message; }
    }

    public async Task Logout()
    {
        try { await Request("/api/auth/logout", new { }); }
        catch (Exception e) { Log.Write("로그아웃 요청 실패: " + e.Message); }
        Forget();
    }

    /// <summary>Drops the session and what came with it, so the tray and the settings window ask for a login.</summary>
    void Forget()
    {
        st.Token = null;
        st.UserName = "";
        st.Mascot = "";
        st.Save();
        progress = new();
        BlockedApps = new();
        Fire();
    }

    public async Task SyncNow()
    {
        if (!IsLoggedIn || Busy) return;
        Busy = true;
        Fire();
        try
        {
            var r = await Request("/api/jp/sync");
            // The server no longer knows the session.
            if (r.Status == 401) { Forget(); return; }
            if (r.Status != 200) { Log.Write("동기화 실패: " + ErrorOf(r)); return; }
            using var j = JsonDocument.Parse(r.Data);
            var e = j.RootElement;
            st.UserName = Text(e, "name");
            st.Mascot = Text(e, "mascot");
            st.Save();
            progress = e.GetProperty("progress").EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString() ?? "");
            BlockedApps = e.GetProperty("blockedApps").EnumerateArray().Select(a => a.GetString() ?? "").ToList();
            lastSync = DateTime.Now;
        }
        catch (Exception e) { Log.Write("동기화 실패: " + e.Message); }
        finally { Busy = false; Fire(); }
    }

    /// <summary>Saves a looked-up word without its scene.</summary>
    public async Task AddWord(string word, string reading, string app)
    {
        try
        {
            var r = await Request("/api/jp/words", new { word, reading, app });
            if (r.Status != 200) Log.Write("단어 저장 실패: " + ErrorOf(r));
        }
        catch (Exception e) { Log.Write("단어 저장 실패: " + e.Message); }
    }

    /// <summary>The account's progress on the kanji, as the card's short text and colour; null where there is none.</summary>
    public (string text, System.Windows.Media.Color color)? ProgressLine(Kanji k) =>
        progress.GetValueOrDefault(k.J) switch
        {
            "known" => ("외운 글자", Theme.Green),
            "learning" => ("익히는 중", Theme.Reading),
            "new" => ("새로 본 글자", Theme.Secondary),
            _ => null,
        };

    /// <summary>A web address or an ms-settings: link, opened by the shell.</summary>
    public static void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception e) { Log.Write($"열기 실패 {url}: {e.Message}"); }
    }
}
