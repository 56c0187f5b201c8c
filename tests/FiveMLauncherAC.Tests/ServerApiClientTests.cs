using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using FiveMLauncherAC.Config;
using FiveMLauncherAC.Models;
using FiveMLauncherAC.Services;

namespace FiveMLauncherAC.Tests;

public class ServerApiClientTests
{
    /// <summary>
    /// The gate calls go under /gate_check, while the status base is the bare server, so
    /// dynamic.json is requested at the root.
    /// </summary>
    private static ServerApiClient ClientFor(string url) =>
        new(new AppConfig { ApiBaseUrl = url + "/gate_check", FiveMServerStatusBaseUrl = url });

    /// <summary>
    /// The OS picks a free port and the probe releases it, leaving nothing listening there for the
    /// network-failure cases.
    /// </summary>
    private static string ClosedLoopbackUrl()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return $"http://127.0.0.1:{port}";
    }

    [Fact]
    public async Task PassedReportIsVerifiedAndCarriesSessionHwidResultAndFindingsWithoutPids()
    {
        // Requests ending in /challenge get the challenge; every other request gets the verified
        // answer.
        using var server = new LoopbackHttpServer(r => r.PathAndQuery.EndsWith("/challenge")
            ? (200, """{"challenge":"c-1","banned":false}""")
            : (200, """{"verified":true,"banned":false}"""));
        var api = ClientFor(server.Url);
        var finding = new UnknownExeFinding { Pid = 4242, AllPids = new() { 4242 }, ProcessName = "odd.exe" };

        // The verify body must echo the challenge "c-1" from the preceding challenge request,
        // along with session id, hwid and result.
        var (ok, verified, error) = await api.SubmitVerificationAsync(new FullScanReport { Passed = true }, "hwid-1", true, default, findings: new() { finding });

        Assert.True(ok && verified);
        Assert.Equal("", error);
        var verify = server.Requests.Single(r => r.PathAndQuery == "/gate_check/verify");
        var body = JsonDocument.Parse(verify.Body).RootElement;
        Assert.Equal(api.SessionId, body.GetProperty("sessionId").GetString());
        Assert.Equal("hwid-1", body.GetProperty("hwid").GetString());
        Assert.True(body.GetProperty("passed").GetBoolean());
        Assert.Equal("c-1", body.GetProperty("challenge").GetString());
        Assert.Equal("odd.exe", body.GetProperty("findings")[0].GetProperty("processName").GetString());
        // Neither Pid nor AllPids may reach the server.
        Assert.DoesNotContain("4242", verify.Body);
    }

    [Fact]
    public async Task HttpErrorStartsWithServerStatusAndNetworkFailureDoesNot()
    {
        // An HTTP error reply gives an error starting "Server 403". A host nobody listens on gives
        // a non-empty error without that prefix.
        using var server = new LoopbackHttpServer(_ => (403, """{"error":"forbidden"}"""));

        var (ok, _, error) = await ClientFor(server.Url).SubmitVerificationAsync(new FullScanReport { Passed = true }, "h", false, default);
        var (okDown, _, errorDown) = await ClientFor(ClosedLoopbackUrl()).SubmitVerificationAsync(new FullScanReport { Passed = true }, "h", false, default);

        Assert.False(ok);
        Assert.StartsWith("Server 403", error);
        Assert.False(okDown);
        Assert.NotEmpty(errorDown);
        Assert.False(errorDown.StartsWith("Server ", StringComparison.Ordinal));
    }

    [Fact]
    public async Task BannedAnswerSetsLastBanAndUnbannedAnswerClearsIt()
    {
        var answer = """{"challenge":"c","banned":true,"banId":77,"banReason":"aimbot"}""";
        // The handler reads answer on every call, so reassigning it changes the next reply.
        using var server = new LoopbackHttpServer(_ => (200, answer));
        var api = ClientFor(server.Url);

        var (banned, challenge) = await api.FetchChallengeAsync("h");
        Assert.True(banned);
        Assert.Equal("c", challenge);
        Assert.Equal(77, api.LastBanId);
        Assert.Equal("aimbot", api.LastBanReason);

        // An unbanned answer clears both LastBanId and LastBanReason to null.
        answer = """{"challenge":"c","banned":false}""";
        await api.FetchChallengeAsync("h");
        Assert.Null(api.LastBanId);
        Assert.Null(api.LastBanReason);
    }

    [Fact]
    public async Task HeartbeatReadsInGame()
    {
        using var server = new LoopbackHttpServer(_ => (200, """{"inGame":true}"""));

        var (ok, inGame, _) = await ClientFor(server.Url).SendHeartbeatAsync(true, authorized: true, runtimeFlags: new(), ct: default);

        Assert.True(ok && inGame);
        Assert.Equal("/gate_check/heartbeat", server.Requests.Single().PathAndQuery);
    }

    [Fact]
    public async Task CityStatusReadsPlayersAndSlotsAndUnreachableIsNotReachable()
    {
        // sv_maxclients arrives as the string "64" and must still become 64 slots; clients is a
        // plain number.
        using var server = new LoopbackHttpServer(_ => (200, """{"clients":12,"hostname":"Maple","sv_maxclients":"64"}"""));

        var status = await ClientFor(server.Url).FetchCityServerStatusAsync(default);
        var down = await ClientFor(ClosedLoopbackUrl()).FetchCityServerStatusAsync(default);

        Assert.Equal(new ServerApiClient.CityServerStatus(true, 12, 64, "Maple"), status);
        Assert.Equal("/dynamic.json", server.Requests.Single().PathAndQuery);
        // An unreachable server yields Reachable false instead of throwing.
        Assert.False(down.Reachable);
    }

    [Theory]
    [InlineData(200, true)]
    [InlineData(500, false)]
    public async Task SuspiciousExeReportIsTrueOnlyWhenTheGateTookIt(int status, bool expected)
    {
        // The body says ok in both cases, so only the HTTP status decides the result.
        using var server = new LoopbackHttpServer(_ => (status, """{"ok":true}"""));

        var ok = await ClientFor(server.Url).ReportSuspiciousExeAsync("h", new() { new UnknownExeFinding { ProcessName = "x.exe" } }, "img", default);

        Assert.Equal(expected, ok);
    }
}
