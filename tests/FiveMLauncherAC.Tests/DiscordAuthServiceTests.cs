using System.IO.Pipes;
using System.Text;
using FiveMLauncherAC.Config;
using FiveMLauncherAC.Services;

namespace FiveMLauncherAC.Tests;

public class DiscordAuthServiceTests
{
    [Fact]
    public async Task CheckWhitelistStatus_WhitelistedAnswer_GivesFlagsAndUser()
    {
        using var server = new LoopbackHttpServer(_ => (200,
            """{"ok":true,"whitelisted":true,"inGuild":true,"hasWhitelistRole":true,"webApproved":false,"user":{"id":"111","username":"bun","global_name":"Bunny","avatar_url":"https://cdn.example/a.png"}}"""));
        // This base URL ends in a slash and the others do not; the path asserted below shows both
        // forms join to a single slash.
        var auth = new DiscordAuthService(new AppConfig { WebsiteBaseUrl = server.Url + "/" });

        // The space in the token has to reach the site escaped as %20 in the query string.
        var status = await auth.CheckWhitelistStatusAsync("tok en", CancellationToken.None);

        Assert.True(status.Ok && status.TokenValid && status.Whitelisted && status.InGuild && status.HasWhitelistRole);
        Assert.False(status.WebApproved);
        Assert.Equal(("111", "bun", "Bunny", "https://cdn.example/a.png"), (status.DiscordId, status.Username, status.DisplayName, status.AvatarUrl));
        Assert.Equal("/api/launcher/whitelist-status?token=tok%20en", Assert.Single(server.Requests).PathAndQuery);
    }

    /// <summary>
    /// An empty token is answered as missing_token without any request; a 401 from the site gives
    /// invalid_token after exactly one request.
    /// </summary>
    [Theory]
    [InlineData("", 200, "missing_token", 0)]
    [InlineData("stale", 401, "invalid_token", 1)]
    public async Task CheckWhitelistStatus_NoUsableToken_ReportsWhy(string token, int httpStatus, string error, int requests)
    {
        // The body carries no fields, so the error can only come from the token or the HTTP
        // status.
        using var server = new LoopbackHttpServer(_ => (httpStatus, "{}"));
        var auth = new DiscordAuthService(new AppConfig { WebsiteBaseUrl = server.Url });

        var status = await auth.CheckWhitelistStatusAsync(token, CancellationToken.None);

        Assert.False(status.Ok || status.TokenValid || status.Whitelisted);
        Assert.Equal(error, status.Error);
        Assert.Equal(requests, server.Requests.Count);
    }

    [Fact]
    public async Task DetectLocalDiscord_PipeUser_IsCheckedWithTheSite()
    {
        // The config request is told apart by its path; every other request gets the check answer,
        // which carries the site token.
        using var server = new LoopbackHttpServer(r => r.PathAndQuery == "/api/launcher/config"
            ? (200, """{"clientId":"cid-1"}""")
            : (200, """{"ok":true,"whitelisted":true,"inGuild":true,"hasWhitelistRole":false,"webApproved":true,"token":"site-token"}"""));
        var auth = new DiscordAuthService(new AppConfig { WebsiteBaseUrl = server.Url });
        // The test plays Discord on a pipe. The handshake task starts waiting for a connection
        // before detection runs, so the client finds a listener.
        using var pipe = OpenFreeDiscordPipe();
        var handshake = AnswerHandshakeAsync(pipe,
            """{"cmd":"DISPATCH","evt":"READY","data":{"v":1,"user":{"id":"4242","username":"bun","global_name":"Bunny","avatar":"abc"}}}""");

        var (success, token, status, ids) = await auth.TryDetectAndCheckLocalDiscordAsync(CancellationToken.None);

        // The handshake has to carry the client id fetched from /api/launcher/config. WaitAsync
        // bounds the wait to 5 s, so a client that never connects fails the test instead of
        // hanging.
        Assert.Contains("\"client_id\":\"cid-1\"", await handshake.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.True(success);
        Assert.Equal("site-token", token);
        Assert.Contains("4242", ids);
        Assert.True(status.Ok && status.Whitelisted && status.WebApproved);
        // The display name comes from global_name. The avatar URL is built from id and hash: id
        // 4242 with avatar "abc" gives .../avatars/4242/abc.png.
        Assert.Equal(("4242", "Bunny", "https://cdn.discordapp.com/avatars/4242/abc.png"), (status.DiscordId, status.DisplayName, status.AvatarUrl));
        var check = Assert.Single(server.Requests, r => r.Method == "POST");
        Assert.Equal("/api/launcher/discord-ipc-check", check.PathAndQuery);
        Assert.Contains("\"4242\"", check.Body);
    }

    [Fact]
    public async Task DetectLocalDiscord_NoPipe_ReportsNoLocalDiscord()
    {
        // No pipe is opened here, so this expects no process on the machine to serve a discord-ipc
        // slot.
        using var server = new LoopbackHttpServer(_ => (200, """{"clientId":"cid-1"}"""));
        var auth = new DiscordAuthService(new AppConfig { WebsiteBaseUrl = server.Url });

        var (success, token, status, ids) = await auth.TryDetectAndCheckLocalDiscordAsync(CancellationToken.None);

        Assert.False(success);
        Assert.Null(token);
        Assert.Empty(ids);
        Assert.Equal("no_local_discord", status.Error);
        Assert.DoesNotContain(server.Requests, r => r.Method == "POST");
    }

    /// <summary>
    /// The first of the detector's slots discord-ipc-0..9 that no other process serves.
    /// </summary>
    private static NamedPipeServerStream OpenFreeDiscordPipe()
    {
        // Slots are tried in order 0 to 9. With one allowed instance, a name another process
        // already serves throws, and that slot is skipped.
        for (int slot = 0; slot <= 9; slot++)
        {
            try
            {
                return new NamedPipeServerStream($"discord-ipc-{slot}", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        // All ten slots are taken.
        throw new InvalidOperationException("every discord-ipc slot is taken");
    }

    /// <summary>
    /// Reads one frame (opcode and length as little-endian int32, then JSON), answers with an
    /// opcode 1 frame carrying the reply and returns the JSON it read.
    /// </summary>
    private static async Task<string> AnswerHandshakeAsync(NamedPipeServerStream pipe, string replyJson)
    {
        // The header holds the opcode in bytes 0..3, which is not checked, and the body length in
        // bytes 4..7. ReadExactlyAsync throws if the stream ends short.
        await pipe.WaitForConnectionAsync();
        var header = new byte[8];
        await pipe.ReadExactlyAsync(header);
        var body = new byte[BitConverter.ToInt32(header, 4)];
        await pipe.ReadExactlyAsync(body);

        var reply = Encoding.UTF8.GetBytes(replyJson);
        var frame = new byte[8 + reply.Length];
        // BitConverter writes host byte order, so the frame is little-endian only on little-endian
        // hosts.
        BitConverter.GetBytes(1).CopyTo(frame, 0);
        BitConverter.GetBytes(reply.Length).CopyTo(frame, 4);
        reply.CopyTo(frame, 8);
        await pipe.WriteAsync(frame);
        // Flushing lets the reply reach the client before the task returns.
        await pipe.FlushAsync();
        return Encoding.UTF8.GetString(body);
    }
}
