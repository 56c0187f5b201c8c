using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FiveMLauncherAC.Config;
using FiveMLauncherAC.Models;

namespace FiveMLauncherAC.Services;

/// <summary>
/// Client of the city's gate API (POST /challenge, /verify, /heartbeat and /suspicious under
/// ApiBaseUrl, each answering JSON; /health is read by SelfUpdaterService) and of the FiveM
/// server's own /dynamic.json. An HTTP error answer gives "Server &lt;status&gt; ...", a network
/// failure gives the exception's message.
/// </summary>
public sealed class ServerApiClient
{
    public sealed record CityServerStatus(bool Reachable, int? Players, int? MaxSlots, string? ServerName);

    private readonly AppConfig _config;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>A new random id per launch (32 hex characters).</summary>
    public string SessionId { get; } = Guid.NewGuid().ToString("N");
    public string? DiscordId { get; set; }
    public string? DiscordUsername { get; set; }
    public List<string> AllDiscordIds { get; set; } = new();

    /// <summary>Set by any gate answer that says "banned": true with a ban id, cleared by one that says false.</summary>
    public int? LastBanId { get; private set; }
    public string? LastBanReason { get; private set; }

    public ServerApiClient(AppConfig config)
    {
        _config = config;
    }

    public async Task<CityServerStatus> FetchCityServerStatusAsync(CancellationToken ct)
    {
        try
        {
            var json = await _http.GetStringAsync(_config.FiveMServerStatusBaseUrl.TrimEnd('/') + "/dynamic.json", ct);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var hostname = root.TryGetProperty("hostname", out var h) ? h.GetString() : null;
            return new CityServerStatus(true, ReadInt(root, "clients"), ReadInt(root, "sv_maxclients"), hostname);
        }
        catch
        {
            return new CityServerStatus(false, null, null, null);
        }
    }

    public async Task<(bool banned, string challenge)> FetchChallengeAsync(string hwid)
    {
        var (challenge, banned, _) = await RequestChallengeAsync(hwid, CancellationToken.None);
        return (banned, challenge ?? "");
    }

    public async Task<(bool ok, bool verified, string error)> SubmitVerificationAsync(FullScanReport report, string hwid, bool fivemLinked, CancellationToken ct,
        string? desktopB64 = null, string? appB64 = null, List<UnknownExeFinding>? findings = null)
    {
        var (challenge, _, challengeError) = await RequestChallengeAsync(hwid, ct);
        if (challenge is null) return (false, false, challengeError);

        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var nonce = Guid.NewGuid().ToString("N");
        var clientHash = SelfUpdaterService.GetLocalHash();
        var (root, error) = await PostAsync("/verify", new
        {
            sessionId = SessionId,
            hwid,
            discordId = DiscordId,
            discordUsername = DiscordUsername,
            discordIds = AllDiscordIds,
            fivemLinked,
            passed = report.Passed,
            failures = report.Failures,
            warnings = report.Warnings,
            durationMs = (long)report.Duration.TotalMilliseconds,
            clientHash,
            desktopScreenshot = desktopB64,
            appScreenshot = appB64,
            findings = findings ?? new List<UnknownExeFinding>(),
            challenge,
            ts,
            nonce,
            signature = SelvoNexBridge.SignVerify(SessionId, hwid, ts, nonce, challenge, clientHash, report.Passed),
        }, ct);
        if (root is not { } r) return (false, false, error);
        return (true, r.TryGetProperty("verified", out var v) && v.ValueKind == JsonValueKind.True, "");
    }

    public async Task<(bool ok, bool inGame, string error)> SendHeartbeatAsync(bool fivemRunning, bool inGameServer = false, List<string>? runtimeFlags = null,
        CancellationToken ct = default, string? desktopB64 = null, string? appB64 = null, List<UnknownExeFinding>? findings = null, bool authorized = false)
    {
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var nonce = Guid.NewGuid().ToString("N");
        // The guard flags are the number of runtime flags; the run counts as clean with neither
        // flags nor findings.
        var guardFlags = runtimeFlags?.Count ?? 0;
        var runtimeOk = guardFlags == 0 && (findings?.Count ?? 0) == 0;
        var (root, error) = await PostAsync("/heartbeat", new
        {
            sessionId = SessionId,
            discordId = DiscordId,
            fivemRunning,
            inGameServer,
            authorized,
            runtimeFlags = runtimeFlags ?? new List<string>(),
            desktopScreenshot = desktopB64,
            appScreenshot = appB64,
            findings = findings ?? new List<UnknownExeFinding>(),
            ts,
            nonce,
            signature = SelvoNexBridge.SignHeartbeat(SessionId, ts, nonce, runtimeOk, guardFlags),
        }, ct);
        if (root is not { } r) return (false, false, error);
        return (true, r.TryGetProperty("inGame", out var g) && g.ValueKind == JsonValueKind.True, "");
    }

    public async Task<bool> ReportSuspiciousExeAsync(string hwid, List<UnknownExeFinding> findings, string screenshotB64, CancellationToken ct, string? evidenceB64 = null)
    {
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var nonce = Guid.NewGuid().ToString("N");
        var (root, _) = await PostAsync("/suspicious", new
        {
            sessionId = SessionId,
            hwid,
            discordId = DiscordId,
            findings,
            screenshot = screenshotB64,
            evidence = evidenceB64,
            ts,
            nonce,
            signature = SelvoNexBridge.SignSuspicious(SessionId, hwid, ts, nonce),
        }, ct);
        return root is not null;
    }

    /// <summary>A fresh challenge for this session, or null with the error text.</summary>
    private async Task<(string? challenge, bool banned, string error)> RequestChallengeAsync(string hwid, CancellationToken ct)
    {
        var (root, error) = await PostAsync("/challenge", new { sessionId = SessionId, hwid, discordId = DiscordId }, ct);
        if (root is not { } r) return (null, false, error);
        return (r.TryGetProperty("challenge", out var c) ? c.GetString() ?? "" : "",
            r.TryGetProperty("banned", out var b) && b.ValueKind == JsonValueKind.True, "");
    }

    /// <summary>
    /// Returns the parsed answer of a 2xx reply, or null with the error text. Any JSON answer,
    /// error or not, updates the last ban.
    /// </summary>
    private async Task<(JsonElement? root, string error)> PostAsync(string path, object payload, CancellationToken ct)
    {
        try
        {
            using var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            using var resp = await _http.PostAsync(_config.ApiBaseUrl.TrimEnd('/') + path, content, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            JsonElement? root = null;
            try { using var doc = JsonDocument.Parse(body); root = doc.RootElement.Clone(); } catch (JsonException) { }
            if (root is { ValueKind: JsonValueKind.Object } r && r.TryGetProperty("banned", out var banned))
            {
                var isBanned = banned.ValueKind == JsonValueKind.True;
                LastBanId = isBanned && r.TryGetProperty("banId", out var id) && id.ValueKind == JsonValueKind.Number ? id.GetInt32() : null;
                LastBanReason = isBanned && r.TryGetProperty("banReason", out var reason) ? reason.GetString() : null;
            }
            if (!resp.IsSuccessStatusCode)
                return (null, $"Server {(int)resp.StatusCode} {resp.ReasonPhrase}");
            if (root is null)
                return (null, "Invalid answer from the gate");
            return (root, "");
        }
        catch (Exception ex)
        {
            return (null, ex.Message);
        }
    }

    // dynamic.json gives clients as a number and sv_maxclients as a string.
    private static int? ReadInt(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var el)) return null;
        if (el.ValueKind == JsonValueKind.Number) return el.GetInt32();
        return int.TryParse(el.GetString(), out var n) ? n : null;
    }
}
