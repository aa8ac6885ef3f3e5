using System.Text.Json;

namespace WordPeek.Tests;

public class SyncTests
{
    [Fact]
    public async Task Login_KeepsTheSession()
    {
        using var server = new TestServer();
        server.Handler = c => (200, """{"token":"tk1","name":"하나","mascot":"cat"}""");
        Assert.Null(await Sync.Shared.Login(" hana ", "pw"));
        Assert.True(Sync.Shared.IsLoggedIn);
        Assert.Equal("tk1", Sync.Shared.Token);
        Assert.Equal("하나", Sync.Shared.UserName);
        Assert.Equal("cat", Sync.Shared.Mascot);
        var call = Assert.Single(server.Calls);
        Assert.Equal(("POST", "/api/auth/login"), (call.Method, call.Path));
        Assert.Equal("hana", JsonDocument.Parse(call.Body).RootElement.GetProperty("id").GetString());
    }

    [Fact]
    public async Task Login_Refusals()
    {
        using var server = new TestServer();
        server.Handler = c => (401, """{"detail":"비밀번호가 틀렸어요"}""");
        Assert.NotNull(await Sync.Shared.Login("hana", ""));
        Assert.Empty(server.Calls);
        Assert.Equal("비밀번호가 틀렸어요", await Sync.Shared.Login("hana", "wrong"));
        Assert.False(Sync.Shared.IsLoggedIn);
    }

    [Fact]
    public async Task SyncNow_KeepsTheAccountAndA401LogsOut()
    {
        using var server = new TestServer(token: "tk2");
        server.Handler = c => (200, """{"name":"둘","mascot":"fox","progress":{"学":"known"},"blockedApps":["메모장"]}""");
        var changes = 0;
        Sync.Shared.Changed += () => changes++;
        await Sync.Shared.SyncNow();
        Assert.Equal("braberia_session=tk2", Assert.Single(server.Calls).Cookie);
        Assert.Equal(("둘", "fox"), (Sync.Shared.UserName, Sync.Shared.Mascot));
        Assert.Equal(new[] { "메모장" }, Sync.Shared.BlockedApps);
        Assert.NotEqual("아직 안 함", Sync.Shared.LastSyncText);
        Assert.False(Sync.Shared.Busy);
        Assert.True(changes >= 2);

        server.Handler = c => (401, """{"detail":"로그인이 필요해요"}""");
        await Sync.Shared.SyncNow();
        Assert.False(Sync.Shared.IsLoggedIn);
        Assert.Empty(Sync.Shared.BlockedApps);
    }

    [Fact]
    public async Task AddWord_SendsTheWordWithTheSession()
    {
        using var server = new TestServer(token: "tk3");
        await Sync.Shared.AddWord("学校", reading: "がっこう", app: "메모장");
        var call = Assert.Single(server.Calls);
        Assert.Equal(("POST", "/api/jp/words", "braberia_session=tk3"), (call.Method, call.Path, call.Cookie));
        var body = JsonDocument.Parse(call.Body).RootElement;
        Assert.Equal(("学校", "がっこう", "메모장"),
            (body.GetProperty("word").GetString(), body.GetProperty("reading").GetString(), body.GetProperty("app").GetString()));
    }

    [Fact]
    public void Blocker_NamesWhyNoSceneIsRecorded()
    {
        using var server = new TestServer();
        Capture.Shared.Enabled = false;
        Assert.Equal("꺼져 있어요", Capture.Shared.Blocker);
        Capture.Shared.Enabled = true;
        Assert.Equal("로그인하면 저장돼요", Capture.Shared.Blocker);
    }
}
