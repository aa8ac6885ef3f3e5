/*
 * Sends Japanese text to the server for analysis and keeps recent results in memory, and it also
 * makes logged-in requests for word glosses and sentence translations. Fetch posts the text, with
 * an optional index as context, and parses the reply into pieces with readings, a whole-sentence
 * reading and an optional word span. Results are cached under the text plus index, and WordAt and
 * ReadingOf read from them. Post attaches the session cookie and turns failures into a message,
 * which Gloss and Translate pass on or drop.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace WordPeek;

/// <summary>요미 분석·단어장·번역(서버 API).</summary>
public static class Yomi
{
    // 분석은 읽던 흐름을 끊지 않도록 짧게(1.5s), AI 해설/번역은 응답을 기다리게 길게(15s)
    private static readonly HttpClient fast = Make(1.5);
    /// <summary>
    /// Used only by Post, so logged-in calls get the longer timeout.
    /// </summary>
    private static readonly HttpClient slow = Make(15);
    /// <summary>
    /// Keyed by Key(); the order queue holds these same keys in insertion order and drives eviction
    /// in Remember.
    /// </summary>
    private static readonly Dictionary<string, Analysis> cache = new();
    private static readonly Queue<string> order = new();       // 최근에 분석한 것만 기억(무한 누적 방지)
    /// <summary>
    /// The value type allows null, but Gloss only ever stores non-empty strings here.
    /// </summary>
    private static readonly Dictionary<string, string?> glossCache = new();

    private static HttpClient Make(double sec)
    {
        // Cookies are off so the Cookie header that Post adds by hand is sent as written.
        var h = new HttpClientHandler { UseCookies = false };
        return new HttpClient(h) { Timeout = TimeSpan.FromSeconds(sec), DefaultRequestHeaders = { { "X-App-Build", Settings.Build.ToString() } } };
    }

    public sealed record Piece(string Text, string? Reading);
    public sealed record Word(int S, int E, string Text, string Reading);
    public sealed record Analysis(List<Piece> Pieces, string Reading, Word? Word);

    /// <summary>
    /// The NUL separator keeps text and index apart, so a null index gives "猫\0" and index 3 gives
    /// "猫\03".
    /// </summary>
    private static string Key(string text, int? index) => text + "\0" + index;

    private static void Remember(string k, Analysis a)
    {
        // Only new keys are queued, so overwriting a key keeps its place; on the 2001st distinct
        // key the oldest is evicted, which keeps the cache at 2000 entries or fewer.
        if (!cache.ContainsKey(k))
        {
            order.Enqueue(k);
            if (order.Count > 2000) cache.Remove(order.Dequeue());
        }
        cache[k] = a;
    }

    /// <summary>창에 띄우는 본문 — 줄바꿈을 한 줄로 펼치고 너무 길면 다듬음</summary>
    public static (string Text, bool Clipped) DisplayText(string text)
    {
        // Example: a 150-character text with line breaks has them turned into spaces and is
        // trimmed, then cut to its first 120 characters with Clipped true.
        var t = text.Replace("\r", " ").Replace("\n", " ").Trim();
        bool clipped = t.Length > 120;
        if (clipped) t = t[..120];
        return (t, clipped);
    }

    /// <summary>분석 — 한 요청에 맥락 읽기(조각)+단어장(단어)까지 (keyed 캐시)</summary>
    public static async Task<Analysis?> Fetch(string text, int? index = null)
    {
        var key = Key(text, index);
        // The cache is checked first, but empty text is never stored, so it always reaches the
        // null return.
        if (cache.TryGetValue(key, out var hit)) return hit;
        if (string.IsNullOrEmpty(text)) return null;

        try
        {
            // A negative index sends no context, though the cache key still includes that index.
            var bodyJson = index is int idx && idx >= 0
                ? JsonSerializer.Serialize(new { text, context = idx })
                : JsonSerializer.Serialize(new { text });
            using var req = new HttpRequestMessage(HttpMethod.Post, Sync.Shared.Server + "/api/jp/yomi")
            { Content = new StringContent(bodyJson, Encoding.UTF8, "application/json") };
            // A timeout throws, and the catch below returns null.
            using var resp = await fast.SendAsync(req);  // 끊겨도 카드는 없이 그대로
            if (!resp.IsSuccessStatusCode) return null;
            var data = await resp.Content.ReadAsByteArrayAsync();

            using var doc = JsonDocument.Parse(data);
            var root = doc.RootElement;
            var pieces = new List<Piece>();
            if (root.TryGetProperty("tokens", out var toks))
                foreach (var t in toks.EnumerateArray())
                    pieces.Add(new Piece(t.GetProperty("text").GetString() ?? "", t.TryGetProperty("reading", out var rd) && rd.ValueKind == JsonValueKind.String ? rd.GetString() : null));

            Word? word = null;
            // If "s", "e", "text" or "reading" is missing or of the wrong type here, an exception
            // is thrown and the whole analysis becomes null, not just the word.
            if (root.TryGetProperty("word", out var w) && w.ValueKind == JsonValueKind.Object
                && w.GetProperty("s").GetInt32() is int ws && w.GetProperty("e").GetInt32() is int we && we >= ws)
                word = new Word(ws, we, w.GetProperty("text").GetString() ?? "", w.GetProperty("reading").GetString() ?? "");

            var analysis = new Analysis(pieces, root.TryGetProperty("reading", out var rr) ? rr.GetString() ?? "" : "", word);
            Remember(key, analysis);
            // A later Fetch(text) or ReadingOf(text) without an index can then reuse this reply.
            if (index != null) Remember(Key(text, null), analysis);
            return analysis;
        }
        catch (Exception e) { Log.Debug("yomi 실패: " + e.Message); return null; }
    }

    /// <summary>
    /// Null when the fetch fails or the reply had no valid word.
    /// </summary>
    public static async Task<Word?> WordAt(string text, int index) => (await Fetch(text, index))?.Word;

    /// <summary>문장 전체의 읽기</summary>
    public static async Task<string> ReadingOf(string text) => (await Fetch(text))?.Reading ?? "";

    // ─── AI 유틸 (기존 로그인 세션 재사용) ───

    private static async Task<(JsonDocument? Doc, string? Err)> Post(string path, object body)
    {
        var sync = Sync.Shared;
        // Returns before any network call.
        if (!sync.IsLoggedIn) return (null, "로그인이 필요해요");
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, sync.Server + path);
            req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            req.Headers.TryAddWithoutValidation("Cookie", "braberia_session=" + sync.Token);
            using var resp = await slow.SendAsync(req);
            var data = await resp.Content.ReadAsByteArrayAsync();
            JsonDocument? doc = null;
            // A body that is not JSON leaves doc null, which still yields an error below.
            try { doc = JsonDocument.Parse(data); } catch { }
            if (resp.IsSuccessStatusCode && doc != null) return (doc, null);
            // The message comes from "detail" first, then "error", and falls back to the status
            // code.
            var err = $"서버 오류 ({(int)resp.StatusCode})";
            if (doc != null)
            {
                if (doc.RootElement.TryGetProperty("detail", out var d) && d.ValueKind == JsonValueKind.String) err = d.GetString()!;
                else if (doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String) err = e.GetString()!;
                // On success the caller gets the document and must dispose it, as Gloss and
                // Translate do with using.
                doc.Dispose();
            }
            return (null, err);
        }
        catch (Exception e) { return (null, "연결 실패: " + e.Message); }
    }

    public static async Task<string?> Gloss(string word)
    {
        // Failures and empty answers are not cached, so the next call asks the server again.
        if (glossCache.TryGetValue(word, out var hit)) return hit;
        var (doc, _) = await Post("/api/jp/gloss", new { word });
        if (doc == null) return null;
        using (doc)
        {
            var ko = doc.RootElement.TryGetProperty("ko", out var k) && k.ValueKind == JsonValueKind.String ? k.GetString() : null;
            if (string.IsNullOrEmpty(ko)) return null;
            glossCache[word] = ko;
            return ko;
        }
    }

    public static async Task<(string? Ko, string? Err)> Translate(string text)
    {
        var (doc, err) = await Post("/api/jp/translate", new { text });
        if (doc == null) return (null, err);
        using (doc)
            return (doc.RootElement.TryGetProperty("ko", out var k) ? k.GetString() : null, null);
    }
}
