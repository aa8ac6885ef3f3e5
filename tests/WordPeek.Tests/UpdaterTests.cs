/*
 * Runs Updater.Shared.Check against a TestServer whose Handler is swapped mid-test, checking that
 * only a newer build is offered and that refusals become messages.
 */
namespace WordPeek.Tests;

public class UpdaterTests
{
    /// <summary>
    /// Builds the server's latest-release JSON, and the tests change only the build number.
    /// </summary>
    static string Latest(int build) =>
        $$"""{"version":"9.9.9","build":{{build}},"size":10,"sha256":"ab","notes":"### 이번 버전\n- 새것"}""";

    [Fact]
    public async Task Check_OffersOnlyANewerBuild()
    {
        using var server = new TestServer(token: "tk5");
        server.Handler = c => (200, Latest(Settings.Build + 1));
        var (info, error) = await Updater.Shared.Check();
        Assert.Null(error);
        Assert.Equal(Settings.Build + 1, info?.Build);
        Assert.Equal("braberia_session=tk5", server.Calls[0].Cookie);
        Assert.Equal("/api/app/windows/latest", server.Calls[0].Path);

        // An equal build is not newer, so Check returns neither info nor error and reports it
        // through Status.
        server.Handler = c => (200, Latest(Settings.Build));
        Assert.Equal((null, null), await Updater.Shared.Check());
        Assert.StartsWith("최신 버전이에요", Updater.Shared.Status);
    }

    [Theory]
    [InlineData(404, "서버에 올라온 빌드가 없어요.")]
    [InlineData(401, "로그인이 풀렸어요. 다시 로그인해 주세요.")]
    public async Task Check_ExplainsARefusal(int status, string message)
    {
        using var server = new TestServer(token: "tk6");
        server.Handler = c => (status, """{"detail":"x"}""");
        Assert.Equal((null, message), await Updater.Shared.Check());
        // Busy must be cleared again after a refusal.
        Assert.False(Updater.Shared.Busy);
    }
}
