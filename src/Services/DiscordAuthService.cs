/*
 * Decides whether this PC's Discord account may use the launcher, by asking the launcher website
 * in one of two ways. The first finds accounts signed in to the local Discord client and posts
 * their IDs to the site. The second opens a browser OAuth login, whose callback reaches a loopback
 * HTTP listener with a session token, and then checks that token. Detection needs the public
 * client ID from FetchClientIdAsync, which is cached for the life of the instance after the first
 * non-empty fetch. Detection and token checks report failures as a reason string inside
 * DiscordWhitelistStatus instead of throwing. One HttpClient with a 15-second timeout serves every
 * request and is released in Dispose.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FiveMLauncherAC.Config;

namespace FiveMLauncherAC.Services;

public sealed class DiscordAuthService : IDisposable
{
    private readonly AppConfig _config;
    private readonly HttpClient _http;
    /// <summary>
    /// Empty means no client ID is known yet. A failed fetch, or one without a usable clientId,
    /// leaves it empty, so the next call tries the network again.
    /// </summary>
    private string _cachedClientId = "";

    public DiscordAuthService(AppConfig config)
    {
        _config = config;
        // The timeout covers every request made through this client, including the whitelist POST
        // and the token check.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    }

    // Fetch public Discord OAuth Client ID from website (/api/launcher/config)
    // The client_id is public (returned in the Discord OAuth URL), so it is safe to cache.
    public async Task<string> FetchClientIdAsync(CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(_cachedClientId)) return _cachedClientId;
        try
        {
            // Trimming a trailing slash keeps the path from doubling: both "base/" and "base"
            // become "base/api/launcher/config".
            var url = _config.WebsiteBaseUrl.TrimEnd('/') + "/api/launcher/config";
            using var resp = await _http.GetAsync(url, ct);
            // A non-success status, a missing property or a parse error all give "", which
            // TryDetectAndCheckLocalDiscordAsync reports as missing_client_id.
            if (!resp.IsSuccessStatusCode) return "";
            var json = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("clientId", out var cid))
            {
                // A JSON null clientId caches "", so it is fetched again next time. A non-string
                // value throws inside GetString and ends in the catch.
                _cachedClientId = cid.GetString() ?? "";
                return _cachedClientId;
            }
        }
        catch { }
        return "";
    }

    // Auto-detect local Discord client via local IPC pipe, then ask the website
    // whether ANY of those Discord accounts is in the community whitelist.
    // Returns (success, token, status, allDetectedDiscordIds)
    // token is null when the website returns none.
    // allDetectedDiscordIds contains every ID found on the PC.
    public async Task<(bool Success, string? Token, DiscordWhitelistStatus Status, List<string> AllDetectedDiscordIds)>
        TryDetectAndCheckLocalDiscordAsync(CancellationToken ct)
    {
        // Declared outside the try so the catch can still return any IDs gathered before the
        // failure.
        List<string> allIds = new();
        try
        {
            var clientId = await FetchClientIdAsync(ct);
            if (string.IsNullOrWhiteSpace(clientId))
                return (false, null, new DiscordWhitelistStatus(false, false, false, false, false, false, "", "", "", "", "missing_client_id"), allIds);

            // This returns after probing the local IPC pipe slots; each slot has its own short
            // deadline.
            var localUsers = await DiscordIpcDetector.DetectRunningDiscordUsersAsync(clientId, ct);
            if (localUsers.Count == 0)
                return (false, null, new DiscordWhitelistStatus(false, false, false, false, false, false, "", "", "", "", "no_local_discord"), allIds);

            // The site receives the de-duplicated list, and the same list is returned to the
            // caller.
            allIds = localUsers.Select(u => u.Id).Distinct(StringComparer.Ordinal).ToList();

            var url = _config.WebsiteBaseUrl.TrimEnd('/') + "/api/launcher/discord-ipc-check";
            var payload = new { discordIds = allIds };
            var json = JsonSerializer.Serialize(payload);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await _http.PostAsync(url, content, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);

            // The website rejected the request, yet Success is still true. The status carries the
            // first local user's identity and a reason such as "HTTP 403", so the caller can still
            // show who was detected.
            if (!resp.IsSuccessStatusCode)
            {
                var first = localUsers[0];
                return (true, null, new DiscordWhitelistStatus(
                    false, true, false, false, false, false,
                    first.Id, first.Username, first.DisplayName, first.AvatarUrl,
                    $"HTTP {(int)resp.StatusCode}"), allIds);
            }

            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // Each flag is false when its property is absent. A non-boolean value makes GetBoolean
            // throw, which the catch turns into a failed result.
            bool ok = root.TryGetProperty("ok", out var okP) && okP.GetBoolean();
            bool whitelisted = root.TryGetProperty("whitelisted", out var wP) && wP.GetBoolean();
            bool inGuild = root.TryGetProperty("inGuild", out var igP) && igP.GetBoolean();
            bool hasRole = root.TryGetProperty("hasWhitelistRole", out var hrP) && hrP.GetBoolean();
            bool webApproved = root.TryGetProperty("webApproved", out var waP) && waP.GetBoolean();
            // Token is null when the property is missing or JSON null.
            string? token = root.TryGetProperty("token", out var tP) ? tP.GetString() : null;

            // The identity defaults to the first detected local user; a "user" object in the
            // response overrides it field by field.
            var userId = localUsers[0].Id;
            var userName = localUsers[0].Username;
            var displayName = localUsers[0].DisplayName;
            var avatarUrl = localUsers[0].AvatarUrl;

            if (root.TryGetProperty("user", out var user) && user.ValueKind == JsonValueKind.Object)
            {
                userId = user.TryGetProperty("id", out var ui) ? (ui.GetString() ?? userId) : userId;
                userName = user.TryGetProperty("username", out var uu) ? (uu.GetString() ?? userName) : userName;
                var dn = user.TryGetProperty("global_name", out var dn2) ? dn2.GetString() : null;
                // When global_name is blank, the display name becomes the username (from the
                // server or local), not the local DisplayName.
                displayName = !string.IsNullOrWhiteSpace(dn) ? dn! : userName;
                var av = user.TryGetProperty("avatar_url", out var av2) ? (av2.GetString() ?? "") : "";
                // The locally built CDN avatar URL stays unless the server sends a non-blank
                // avatar_url.
                if (!string.IsNullOrWhiteSpace(av)) avatarUrl = av;
            }

            return (true, token, new DiscordWhitelistStatus(
                ok, true, whitelisted, inGuild, hasRole, webApproved,
                userId, userName, displayName, avatarUrl, ""), allIds);
        }
        catch (Exception ex)
        {
            // Any exception, including a timeout or cancellation, becomes the reason text; allIds
            // keeps whatever was collected.
            return (false, null, new DiscordWhitelistStatus(false, true, false, false, false, false, "", "", "", "", ex.Message), allIds);
        }
    }

    /// <summary>
    /// Asks the site for the whitelist state tied to a session token. It is used directly and as
    /// the last step of LoginWithBrowserAsync.
    /// </summary>
    public async Task<DiscordWhitelistStatus> CheckWhitelistStatusAsync(string token, CancellationToken ct)
    {
        // A blank token is rejected without a request.
        if (string.IsNullOrWhiteSpace(token))
            return new DiscordWhitelistStatus(false, false, false, false, false, false, "", "", "", "", "missing_token");

        try
        {
            // The token is escaped, so characters like '&' or '+' cannot break the query string.
            var url = _config.WebsiteBaseUrl.TrimEnd('/') + "/api/launcher/whitelist-status?token=" + Uri.EscapeDataString(token);
            using var resp = await _http.GetAsync(url, ct);
            var json = await resp.Content.ReadAsStringAsync(ct);

            // This is checked before IsSuccessStatusCode, so a 401 gets its own invalid_token
            // reason instead of the generic "HTTP 401".
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                return new DiscordWhitelistStatus(false, false, false, false, false, false, "", "", "", "", "invalid_token");

            if (!resp.IsSuccessStatusCode)
                return new DiscordWhitelistStatus(false, true, false, false, false, false, "", "", "", "", $"HTTP {(int)resp.StatusCode}");

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            bool ok = root.TryGetProperty("ok", out var okProp) && okProp.GetBoolean();
            bool whitelisted = root.TryGetProperty("whitelisted", out var wlProp) && wlProp.GetBoolean();
            bool inGuild = root.TryGetProperty("inGuild", out var igProp) && igProp.GetBoolean();
            bool hasRole = root.TryGetProperty("hasWhitelistRole", out var hrProp) && hrProp.GetBoolean();
            bool webApproved = root.TryGetProperty("webApproved", out var waProp) && waProp.GetBoolean();

            // Unlike detection, there is no local fallback; the identity fields stay empty if the
            // response has no user object.
            string userId = "", userName = "", displayName = "", avatarUrl = "";
            if (root.TryGetProperty("user", out var user) && user.ValueKind == JsonValueKind.Object)
            {
                userId = user.TryGetProperty("id", out var i) ? (i.GetString() ?? "") : "";
                userName = user.TryGetProperty("username", out var u) ? (u.GetString() ?? "") : "";
                var dn = user.TryGetProperty("global_name", out var dn2) ? dn2.GetString() : null;
                displayName = !string.IsNullOrWhiteSpace(dn) ? dn! : userName;
                avatarUrl = user.TryGetProperty("avatar_url", out var a) ? (a.GetString() ?? "") : "";
            }

            return new DiscordWhitelistStatus(ok, true, whitelisted, inGuild, hasRole, webApproved,
                userId, userName, displayName, avatarUrl, "");
        }
        catch (Exception ex)
        {
            // The general catch also absorbs HttpClient timeouts, caller cancellation and
            // malformed JSON.
            return new DiscordWhitelistStatus(false, true, false, false, false, false, "", "", "", "", ex.Message);
        }
    }

    // Login with Discord OAuth via browser — opens /api/discord-login?launcher_port=X,
    // then the website redirects back to a launcher-local HTTP listener carrying a
    // session token, which is then checked against the whitelist.
    public async Task<(string? Token, DiscordWhitelistStatus Status)> LoginWithBrowserAsync(CancellationToken ct)
    {
        // The port is picked by briefly binding port 0 and releasing it, then handed to
        // HttpListener.
        int port = FindFreeTcpPort();
        using var listener = new HttpListener();
        // Only requests to this loopback address under /callback/ reach the listener.
        var prefix = $"http://127.0.0.1:{port}/callback/";
        listener.Prefixes.Add(prefix);
        listener.Start();

        // launcher_port tells the website which local port to redirect the browser back to.
        var loginUrl = $"{_config.WebsiteBaseUrl.TrimEnd('/')}/api/discord-login?launcher_port={port}";
        // Shell execution opens the URL in the user's default browser.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(loginUrl) { UseShellExecute = true });

        // 3-minute timeout for the browser login
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Caller cancellation and the timer both end the wait with the same cancelled_or_timeout
        // reason.
        timeoutCts.CancelAfter(TimeSpan.FromMinutes(3));
        HttpListenerContext ctx;
        try {
            // Only the first request to arrive is handled; the listener is disposed when the
            // method returns.
            ctx = await listener.GetContextAsync().WaitAsync(timeoutCts.Token);
        } catch (OperationCanceledException) {
            return (null, new DiscordWhitelistStatus(false, false, false, false, false, false, "", "", "", "", "cancelled_or_timeout"));
        }

        var token = ctx.Request.QueryString["token"];

        // Respond with a friendly page
        var html = @"<!doctype html>
<html lang=""vi"">
<head><meta charset=""utf-8""><title>DalleZo · Discord</title>
<style>body{background:#09070B;color:#FFF1F8;font-family:Segoe UI,sans-serif;display:flex;align-items:center;justify-content:center;height:100vh;margin:0}
.card{background:#151019;border:1.5px solid #FF2D95;border-radius:20px;padding:32px 36px;text-align:center;box-shadow:0 0 32px rgba(255,45,149,.3)}
h2{margin:0 0 8px;color:#FF80BF}p{margin:0;color:#C8B6C8}</style></head>
<body><div class=""card""><h2>Đã xác thực Discord thành công!</h2><p>Bạn có thể đóng tab này và quay lại DalleZo Launcher.</p></div></body></html>";
        // The confirmation page is sent even when no token came back, so the browser tab never
        // hangs.
        var bytes = Encoding.UTF8.GetBytes(html);
        ctx.Response.ContentType = "text/html; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        // CancellationToken.None lets the page finish writing even if the caller cancels
        // meanwhile.
        await ctx.Response.OutputStream.WriteAsync(bytes, CancellationToken.None);
        // Closing the output stream completes the response to the browser.
        ctx.Response.OutputStream.Close();

        if (string.IsNullOrWhiteSpace(token))
            return (null, new DiscordWhitelistStatus(false, false, false, false, false, false, "", "", "", "", "no_token_returned"));

        // The check uses the caller's token, not the 3-minute timeout source.
        var status = await CheckWhitelistStatusAsync(token, ct);
        return (token, status);
    }

    private static int FindFreeTcpPort()
    {
        // Port 0 lets the OS assign any free loopback port.
        var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    public void Dispose() => _http.Dispose();
}
