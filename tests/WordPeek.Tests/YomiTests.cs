/*
 * Runs the Yomi client against a TestServer, covering the parsing and caching in Fetch, the
 * context index in WordAt, and how Gloss and Translate depend on the session token.
 */
using System.Text.Json;

namespace WordPeek.Tests;

public class YomiTests
{
    const string Answer = """
        {"tokens":[{"text":"学校","reading":"がっこう"},{"text":"へ"}],"reading":"がっこうへ",
         "word":{"s":0,"e":2,"text":"学校","reading":"がっこう"}}
        """;

    [Fact]
    public async Task Fetch_ParsesAndCaches()
    {
        using var server = new TestServer();
        server.Handler = c => (200, Answer);
        var a = await Yomi.Fetch("学校へ");
        Assert.NotNull(a);
        // A token without a reading becomes a Piece whose reading is null.
        Assert.Equal(new[] { new Yomi.Piece("学校", "がっこう"), new Yomi.Piece("へ", null) }, a.Pieces);
        Assert.Equal("がっこうへ", a.Reading);
        Assert.Equal(new Yomi.Word(0, 2, "学校", "がっこう"), a.Word);
        // Fetching the same text again returns the same instance without a second request, so
        // Calls still holds one entry.
        Assert.Same(a, await Yomi.Fetch("学校へ"));
        Assert.Single(server.Calls);

        server.Handler = c => (500, "{}");
        // A new text is used so the cache cannot answer, and a 500 then yields null.
        Assert.Null(await Yomi.Fetch("失敗する文"));
    }

    [Fact]
    public async Task WordAt_SendsTheContextIndex()
    {
        using var server = new TestServer();
        server.Handler = c => (200, Answer);
        var w = await Yomi.WordAt("学校へ行く", 1);
        Assert.Equal("学校", w?.Text);
        var body = JsonDocument.Parse(Assert.Single(server.Calls).Body).RootElement;
        Assert.Equal(1, body.GetProperty("context").GetInt32());
    }

    [Fact]
    public async Task GlossAndTranslate_NeedTheSession()
    {
        using var server = new TestServer();
        // The server was built without a token, so both calls fail before sending anything.
        Assert.Null(await Yomi.Gloss("先生"));
        Assert.Equal((null, "로그인이 필요해요"), await Yomi.Translate("先生が来た"));
        Assert.Empty(server.Calls);
    }

    [Fact]
    public async Task GlossAndTranslate_GiveKoreanOrTheServersMessage()
    {
        using var server = new TestServer(token: "tk4");
        server.Handler = c => (200, """{"ko":"선생"}""");
        Assert.Equal("선생", await Yomi.Gloss("先生"));
        Assert.Equal(("선생", null), await Yomi.Translate("先生"));
        Assert.All(server.Calls, c => Assert.Equal("braberia_session=tk4", c.Cookie));

        // On a 404, Translate passes on the body's detail text as its error.
        server.Handler = c => (404, """{"detail":"아는 한자가 없어요"}""");
        Assert.Equal((null, "아는 한자가 없어요"), await Yomi.Translate("ひらがな"));
    }
}
