// Stands in for the city's FiveM server: its gate resource under /gate_check (the paths and JSON of
// the launcher's ServerApiClient, and /health as SelfUpdaterService reads it) and its own
// /dynamic.json status. Signatures are not checked: the guard library that makes them is absent.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;

namespace CityServer;

public static class Gate
{
    private sealed class Session
    {
        public string Hwid = "";
        public readonly HashSet<string> Challenges = new();
        public bool Verified;
        public DateTime LastFiveMUtc = DateTime.MinValue;
    }

    public sealed record ChallengeRequest(string SessionId, string Hwid);
    public sealed record VerifyRequest(string SessionId, string Hwid, bool Passed, string Challenge, string? ClientHash);
    public sealed record HeartbeatRequest(string SessionId, bool FivemRunning, List<string>? RuntimeFlags, List<JsonElement>? Findings);

    public static void Map(WebApplication app, CitySettings settings, int? httpsPort)
    {
        var sessions = new ConcurrentDictionary<string, Session>();
        var suspiciousReports = new ConcurrentQueue<JsonElement>();
        Session SessionOf(string? id) => sessions.GetOrAdd(id ?? "", _ => new Session());
        var gate = app.MapGroup("/gate_check");

        gate.MapGet("/health", (HttpRequest req) => Results.Json(new
        {
            autoUpdateEnabled = settings.AutoUpdate,
            latestClientHash = settings.UpdateHash,
            // The launcher takes an update only over https from a host other than localhost, so
            // with an https port the link points there.
            clientUpdateUrl = settings.UpdatePath == "" ? ""
                : (httpsPort is int p ? $"https://{req.Host.Host}{(p == 443 ? "" : ":" + p)}" : $"{req.Scheme}://{req.Host}")
                  + "/downloads/" + Path.GetFileName(settings.UpdatePath),
        }));

        gate.MapPost("/challenge", (ChallengeRequest r) =>
        {
            var challenge = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            var session = SessionOf(r.SessionId);
            lock (session) { session.Hwid = r.Hwid; session.Challenges.Add(challenge); }
            var ban = settings.BanOf(r.Hwid);
            return Results.Json(new { challenge, banned = ban != null, banId = ban?.BanId, banReason = ban?.Reason });
        });

        gate.MapPost("/verify", (VerifyRequest r) =>
        {
            if (settings.AutoUpdate && settings.UpdateHash != "" && !string.Equals(r.ClientHash, settings.UpdateHash, StringComparison.OrdinalIgnoreCase))
                return Results.Json(new { error = "client_outdated", latestClientHash = settings.UpdateHash }, statusCode: 426);

            var ban = settings.BanOf(r.Hwid);
            var session = SessionOf(r.SessionId);
            bool issued, verified;
            lock (session)
            {
                issued = session.Challenges.Remove(r.Challenge ?? "");
                session.Hwid = r.Hwid;
                verified = session.Verified = r.Passed && issued && ban == null;
            }
            app.Logger.LogInformation("verify {Session}: passed={Passed} challengeIssued={Issued} banned={Banned} -> verified={Verified}",
                r.SessionId, r.Passed, issued, ban != null, verified);
            return Results.Json(new { verified, banned = ban != null, banId = ban?.BanId, banReason = ban?.Reason });
        });

        gate.MapPost("/heartbeat", (HeartbeatRequest r) =>
        {
            var session = SessionOf(r.SessionId);
            bool inGame;
            lock (session)
            {
                if ((r.RuntimeFlags?.Count ?? 0) > 0 || (r.Findings?.Count ?? 0) > 0) session.Verified = false;
                if (r.FivemRunning) session.LastFiveMUtc = DateTime.UtcNow;
                inGame = session.Verified && r.FivemRunning;
            }
            return Results.Json(new { inGame });
        });

        gate.MapPost("/suspicious", ([FromBody] JsonElement report) =>
        {
            suspiciousReports.Enqueue(report);
            var names = report.TryGetProperty("findings", out var f) && f.ValueKind == JsonValueKind.Array
                ? string.Join(", ", f.EnumerateArray().Select(x => x.TryGetProperty("processName", out var n) ? n.GetString() : "?"))
                : "";
            app.Logger.LogInformation("suspicious-exe report #{Count}: {Names}", suspiciousReports.Count, names);
            return Results.Json(new { ok = true, kept = suspiciousReports.Count });
        });

        // As FiveM serves it: clients is a number, sv_maxclients a string. A player counts while
        // a verified session sent a heartbeat with FiveM running in the last 30 s.
        app.MapGet("/dynamic.json", () =>
        {
            var since = DateTime.UtcNow.AddSeconds(-30);
            var clients = sessions.Values.Count(s => { lock (s) return s.Verified && s.LastFiveMUtc >= since; });
            return Results.Json(new { clients, gametype = "", hostname = settings.ServerName, iv = "0", mapname = "", sv_maxclients = settings.Slots.ToString() });
        });
    }
}
