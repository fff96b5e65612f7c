/*
 * Checks the window-level services: notice loading that falls back to a saved copy when the server
 * cannot be reached, the coordinator that passes loaded notices on for display, and a guard that
 * lets only one long operation run at a time.
 */
using SYDATRA.Services;

namespace SYDATRA.Tests;

public class WindowServicesTests : IClassFixture<ServerStandInFixture>
{
    /// <summary>
    /// Shared server fixture; CreateClient gives an HttpClient aimed at it.
    /// </summary>
    private readonly ServerStandInFixture _server;

    public WindowServicesTests(ServerStandInFixture server) => _server = server;

    [Fact]
    public async Task Notices_FromTheServerThenTheSavedOnesWhenItIsDown()
    {
        var cache = Path.Combine(Path.GetTempPath(), $"notices-{Guid.NewGuid():N}.json");
        // down points at a local port where no notice server answers, so every load through it
        // either reads the cache file or returns nothing.
        var down = new NoticeService(new HttpClient { BaseAddress = new Uri("http://127.0.0.1:9/") }, cache);

        // Order matters: this load runs before the cache file exists, the live load then writes
        // it, and only afterwards can down fall back to it; allowFallback false skips the cache.
        var beforeAnySaved = await down.LoadNoticeContainerAsync();
        var live = await new NoticeService(_server.CreateClient(), cache).LoadNoticeContainerAsync();
        var saved = await down.LoadNoticeContainerAsync();
        var noFallback = await down.LoadNoticeContainerAsync(allowFallback: false);
        var shown = new List<string>();
        // Though the cache holds two notices, the coordinator passes only one of them on.
        await new NoticeCoordinator(down, notice => shown.Add(notice.Title)).LoadAsync();

        Assert.Empty(beforeAnySaved.Notices);
        Assert.Equal(("프린터 드라이버 서버 점검 안내", false), (live.Notices[0].Title, live.IsFromCache));
        Assert.Equal((2, true), (saved.Notices.Count, saved.IsFromCache));
        Assert.Empty(noFallback.Notices);
        Assert.Equal(new[] { "프린터 드라이버 서버 점검 안내" }, shown);
    }

    [Fact]
    public void ExclusiveGuard_OneOperationAtATimeAndNoneDuringAScan()
    {
        var guard = new ExclusiveOperationGuard();

        // A running scan refuses entry without taking the guard, so the next TryEnter still
        // succeeds; once entered, any other operation gets Busy until Exit.
        Assert.Equal(ExclusiveOperationEnterResult.Scanning, guard.TryEnter("설치", isScanning: true));
        Assert.Equal(ExclusiveOperationEnterResult.Entered, guard.TryEnter("설치", isScanning: false));
        Assert.Equal(ExclusiveOperationEnterResult.Busy, guard.TryEnter("클라우드 백업", isScanning: false));
        guard.Exit();
        Assert.Equal(ExclusiveOperationEnterResult.Entered, guard.TryEnter("클라우드 백업", isScanning: false));
    }
}
