using FiveMLauncherAC.Services;

namespace FiveMLauncherAC.Tests;

public sealed class SelfUpdaterServiceTests
{
    private static async Task<(SelfUpdaterService.HealthUpdateInfo? Info, LoopbackHttpServer.Received Request)> FetchAsync(int status, string body)
    {
        using var server = new LoopbackHttpServer(_ => (status, body));
        using var http = new HttpClient();
        // The base URL ends in a slash, and the fetch must still go to GET /health.
        var info = await SelfUpdaterService.FetchHealthUpdateInfoAsync(http, server.Url + "/", CancellationToken.None);
        return (info, Assert.Single(server.Requests));
    }

    [Fact]
    public async Task Fetch_ReadsHealthFields()
    {
        // Both strings are trimmed and the hash is lowercased: " ABCDEF " becomes "abcdef".
        var (info, request) = await FetchAsync(200,
            "{\"autoUpdateEnabled\":false,\"latestClientHash\":\" ABCDEF \",\"clientUpdateUrl\":\" https://h/u.exe \"}");
        Assert.Equal("GET /health", request.Method + " " + request.PathAndQuery);
        Assert.Equal(new SelfUpdaterService.HealthUpdateInfo(false, "abcdef", "https://h/u.exe"), info);
    }

    /// <summary>
    /// A missing autoUpdateEnabled counts as true, and missing strings become "".
    /// </summary>
    [Fact]
    public async Task Fetch_MissingFields_AutoUpdateOnAndEmptyStrings()
        => Assert.Equal(new SelfUpdaterService.HealthUpdateInfo(true, "", ""), (await FetchAsync(200, "{}")).Info);

    /// <summary>
    /// A non-success status, broken JSON and a wrongly typed field all give null, never an
    /// exception.
    /// </summary>
    [Theory]
    [InlineData(500, "{\"autoUpdateEnabled\":true}")]
    [InlineData(200, "{ not json")]
    [InlineData(200, "{\"autoUpdateEnabled\":\"yes\"}")]
    public async Task Fetch_ErrorOrMalformed_IsNull(int status, string body)
        => Assert.Null((await FetchAsync(status, body)).Info);
}
