using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;

namespace WordPeek;

/// Asks the update server for a newer build, downloads it, and swaps it in place.
/// A running exe can be renamed but not overwritten, so we stage the new exe next to the app
/// and a tiny detached script does the move once we exit and relaunches it.
public sealed class Updater
{
    /// <summary>
    /// One instance serves the whole app, so Busy and Status describe every check or install in
    /// progress.
    /// </summary>
    public static readonly Updater Shared = new();
    public static readonly string ReleasesUrl = "https://github.com/torlavo/wordpeek/releases";

    /// <summary>
    /// Build is the only field used to decide whether an update exists. Size, Sha256 and Notes fall
    /// back to 0 or empty when the server leaves them out (see Check).
    /// </summary>
    public sealed record Info(string Version, int Build, long Size, string Sha256, string Notes);

    /// Cookies are off: the session cookie is set by hand. The timeout allows for the download.
    readonly HttpClient http = new(new HttpClientHandler { UseCookies = false }) { Timeout = TimeSpan.FromMinutes(10) };
    /// <summary>
    /// Set after every successful parse, even when the server's build is not newer than this one.
    /// </summary>
    public Info? Latest { get; private set; }
    /// <summary>
    /// CheckAndOffer reads this so that no second check starts while a check or install is running.
    /// </summary>
    public bool Busy { get; private set; }
    public string Status { get; private set; } = "";

    public event Action? Changed;
    /// <summary>
    /// Every change to Busy or Status is followed by Fire, which sends the Changed invocation
    /// through Ui.Post.
    /// </summary>
    void Fire() => Ui.Post(() => Changed?.Invoke());

    /// <summary>
    /// Deletes the WordPeek.exe.old* files next to the running exe. These are what the swap script
    /// leaves behind when it renames the previous exe to .old-{build}. Errors are swallowed, so a
    /// locked or unreadable file just stays until a later run.
    /// </summary>
    public static void CleanupOld()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (exe is null) return;
            foreach (var leftover in Directory.GetFiles(Path.GetDirectoryName(exe)!, "WordPeek.exe.old*"))
                try { File.Delete(leftover); } catch { }
        }
        catch { }
    }

    /// The latest build the update server knows about + whether it's newer than this build.
    public async Task<(Info? info, string? error)> Check()
    {
        Busy = true; Status = "확인 중…"; Fire();
        try
        {
            // The request goes through Sync with this client, so it gets the ten-minute timeout.
            var r = await Sync.Shared.Request("/api/app/windows/latest", http: http);
            Busy = false;
            if (r.Status != 200)
            {
                // 404 means the server has no build, and 401 means the login expired. Any other
                // status shows its numeric code.
                Status = r.Status == 404 ? "서버에 올라온 빌드가 없어요."
                       : r.Status == 401 ? "로그인이 풀렸어요. 다시 로그인해 주세요."
                       : $"확인 실패 ({r.Status})";
                Fire();
                return (null, Status);
            }
            // version and build are required: if either is missing, GetProperty throws, and the
            // catch below reports it as a failed check.
            using var j = JsonDocument.Parse(r.Data);
            var e = j.RootElement;
            var info = new Info(
                e.GetProperty("version").GetString() ?? "?",
                e.GetProperty("build").GetInt32(),
                e.TryGetProperty("size", out var s) ? s.GetInt64() : 0,
                e.TryGetProperty("sha256", out var h) ? h.GetString() ?? "" : "",
                e.TryGetProperty("notes", out var n) ? n.GetString() ?? "" : "");
            Latest = info;
            // Only build numbers are compared. For example, server build 42 against local 41
            // offers an update, while 41 or lower reports up to date.
            if (info.Build > Settings.Build)
            {
                Status = $"새 버전 {info.Version}(빌드 {info.Build})이 있어요. 지금은 {Settings.Version}(빌드 {Settings.Build}).";
                Fire();
                return (info, null);
            }
            Status = $"최신 버전이에요 ({Settings.Version}, 빌드 {Settings.Build}).";
            Fire();
            return (null, null);
        }
        catch (Exception e)
        {
            // This reset is needed because an exception thrown by the request skips the earlier
            // Busy = false.
            Busy = false;
            Status = "확인 실패: " + e.Message;
            Fire();
            return (null, Status);
        }
    }

    /// Check and, when there's something to offer, ask before touching anything.
    public async Task CheckAndOffer(bool manual)
    {
        if (Busy) return;
        var (info, error) = await Check();
        // Errors and the up-to-date message are shown only for manual checks, so automatic checks
        // stay silent.
        if (manual && error is not null)
        {
            Dialog.Show("업데이트를 확인할 수 없어요", error);
            return;
        }
        if (manual && info is null && error is null)
        {
            Dialog.Show("최신 버전이에요", $"WordPeek {Settings.Version} (빌드 {Settings.Build})");
            return;
        }
        if (info is null) return;
        // A skipped build is honored only by automatic checks. A manual check still offers it.
        if (!manual && Settings.Shared.SkipBuild == info.Build) return;

        var detail = $"지금 버전은 {Settings.Version}(빌드 {Settings.Build})이에요. 지금 설치하면 새 버전을 받아 앱을 바꾸고 다시 실행해요.";
        var notes = FirstSection(info.Notes);
        if (notes.Length > 0) detail += "\n\n" + notes;

        // The indices match the labels: 0 updates, 1 postpones, and 2 exists only in the automatic
        // three-button form.
        var labels = manual
            ? new[] { "지금 업데이트", "나중에" }
            : new[] { "지금 업데이트", "나중에", "이 버전 건너뛰기" };
        var choice = Dialog.Ask("WordPeek " + info.Version + " 업데이트가 있어요", detail, labels);
        if (choice == 2) { Settings.Shared.SkipBuild = info.Build; Settings.Shared.Save(); return; }
        if (choice != 0) return;
        var installError = await Install(info);
        if (installError is not null)
            if (Dialog.Ask("업데이트하지 못했어요", installError, new[] { "Releases 열기", "닫기" }) == 0) Sync.OpenUrl(ReleasesUrl);
    }

    /// Download and stage, then let a detached script swap the exe after we exit.
    public async Task<string?> Install(Info info)
    {
        Busy = true; Status = "내려받는 중…"; Fire();
        string? failure;
        try
        {
            // DoInstall runs on a pool thread. Any exception it throws, such as an IO or HTTP
            // error, becomes the failure text.
            failure = await Task.Run(() => DoInstall(info));
        }
        catch (Exception e) { failure = e.Message; }
        Busy = false;
        Status = failure is null ? "설치 완료, 다시 실행하는 중…" : "업데이트 실패: " + failure;
        Fire();
        if (failure is null)
            Application.Current.Dispatcher.BeginInvoke(() => Application.Current.Shutdown());
        return failure;
    }

    async Task<string?> DoInstall(Info info)
    {
        var exe = Environment.ProcessPath;
        if (exe is null) return "실행 파일 위치를 알 수 없어요.";

        // Download and unpack under the temp dir; only the finished exe is staged next to the app.
        var work = Path.Combine(Path.GetTempPath(), $"WordPeek-update-{info.Build}-{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}");
        Directory.CreateDirectory(work);
        var zip = Path.Combine(work, "WordPeek.zip");

        using (var req = new HttpRequestMessage(HttpMethod.Get, Sync.Shared.Server + "/api/app/windows/download"))
        {
            // The session token is added by hand as a cookie, because the handler has cookies
            // turned off.
            if (Sync.Shared.Token is { } tok) req.Headers.TryAddWithoutValidation("Cookie", "braberia_session=" + tok);
            // ResponseHeadersRead streams the body straight to the file instead of buffering the
            // whole zip in memory.
            using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
            if (!resp.IsSuccessStatusCode) return $"내려받기 실패 ({(int)resp.StatusCode})";
            await using (var fs = File.Create(zip)) await resp.Content.CopyToAsync(fs);
        }

        // An empty hash skips verification. Both sides are lowercased, so hex case does not
        // matter.
        if (info.Sha256.Length > 0)
        {
            await using var fs = File.OpenRead(zip);
            var digest = await System.Security.Cryptography.SHA256.HashDataAsync(fs);
            if (Convert.ToHexString(digest).ToLowerInvariant() != info.Sha256.ToLowerInvariant())
                return "내려받은 파일이 손상됐어요(해시 불일치).";
        }

        var extracted = Path.Combine(work, "WordPeek.exe");
        using (var archive = System.IO.Compression.ZipFile.OpenRead(zip))
        {
            // Matching on Name finds WordPeek.exe at any folder depth in the zip, and the first
            // match wins.
            var entry = archive.Entries.FirstOrDefault(e => e.Name.Equals("WordPeek.exe", StringComparison.OrdinalIgnoreCase));
            if (entry is null) return "zip 안에 WordPeek.exe 가 없어요.";
            entry.ExtractToFile(extracted, overwrite: true);
        }

        // The new exe is staged in the app's own directory, so the script's final move stays on
        // the same volume.
        var staged = exe + ".new";
        File.Copy(extracted, staged, overwrite: true);

        // A running exe can be renamed but not overwritten.
        // The script waits for us to exit, swaps, relaunches.
        var script = Path.Combine(work, "update.cmd");
        var pid = Environment.ProcessId;
        // The script polls tasklist about once a second, since ping -n 2 waits roughly one second.
        // After 40 tries, about 40 seconds, it gives up. It renames the current exe aside, then
        // moves the staged one in. If that second move fails, it restores the old exe, so either
        // way an exe gets relaunched. chcp 65001 plus UTF-8 without a BOM lets cmd read paths with
        // non-ASCII characters, and a BOM would corrupt the first command.
        File.WriteAllText(script, string.Join("\r\n", new[]
        {
            "@echo off",
            "chcp 65001 >nul",
            "set n=0",
            ":wait",
            $"tasklist /FI \"PID eq {pid}\" 2>nul | find \"{pid}\" >nul",
            "if not errorlevel 1 (",
            "  set /a n+=1",
            "  if %n% geq 40 goto fail",
            "  ping -n 2 127.0.0.1 >nul",
            "  goto wait",
            ")",
            $"move /y \"{exe}\" \"{exe}.old-{Settings.Build}\" >nul || goto fail",
            $"move /y \"{staged}\" \"{exe}\" >nul || (move /y \"{exe}.old-{Settings.Build}\" \"{exe}\" >nul & goto fail)",
            "start \"\" \"" + exe + "\"",
            "rd /s /q \"" + work + "\" 2>nul",
            "exit /b 0",
            ":fail",
            "start \"\" \"" + exe + "\"",   // relaunch the old one so the user isn't left with nothing
            "exit /b 1",
        }), new UTF8Encoding(false));

        // cmd runs hidden and detached. Nothing waits for it, so this returns as soon as it
        // starts.
        Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{script}\"")
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            WindowStyle = ProcessWindowStyle.Hidden,
        });
        return null;
    }

    /// Only the "이번 버전" section of the release notes, capped at 700 characters.
    public static string FirstSection(string notes)
    {
        // Example: for "### 이번 버전\n- A\n### Older\n- B", the text after the heading line is "\n-
        // A". It is cut at the next "\n### " and trimmed to "- A". With no heading the result is
        // empty, so no notes are added to the dialog.
        var start = notes.IndexOf("### 이번 버전", StringComparison.Ordinal);
        if (start < 0) return "";
        var body = notes[start..];
        var nl = body.IndexOf('\n');
        body = nl >= 0 ? body[nl..] : "";
        var next = body.IndexOf("\n### ", StringComparison.Ordinal);
        if (next >= 0) body = body[..next];
        body = body.Trim();
        // Notes longer than 700 characters keep their first 700 and get " …" appended.
        return body.Length > 700 ? body[..700] + " …" : body;
    }
}
