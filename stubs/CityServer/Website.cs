// Stands in for the community website: its launcher API and Discord sign-in (the paths and JSON
// the launcher's DiscordAuthService uses), the /exam and /fix pages, and /downloads/<file> with the
// launcher build that the gate's /health offers.
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace CityServer;

public static class Website
{
    public sealed record IpcCheckRequest(List<string>? DiscordIds);

    public static void Map(WebApplication app, CitySettings settings)
    {
        var tokens = new ConcurrentDictionary<string, DiscordUser>();
        string Issue(DiscordUser user)
        {
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            tokens[token] = user;
            return token;
        }
        IResult Status(DiscordUser user, string? token)
        {
            // The whitelist stands in for guild membership, the whitelist role and the web approval alike.
            var listed = settings.WhitelistedDiscordIds.Contains(user.Id);
            return Results.Json(new
            {
                ok = true, whitelisted = listed, inGuild = listed, hasWhitelistRole = listed, webApproved = listed, token,
                user = new
                {
                    id = user.Id, username = user.Username, global_name = user.GlobalName,
                    avatar_url = user.Avatar == "" ? "" : $"https://cdn.discordapp.com/avatars/{user.Id}/{user.Avatar}.png",
                },
            });
        }

        app.MapGet("/api/launcher/config", () => Results.Json(new { clientId = settings.ClientId }));

        app.MapGet("/api/launcher/whitelist-status", (string? token) =>
            token != null && tokens.TryGetValue(token, out var user)
                ? Status(user, null)
                : Results.Json(new { ok = false, error = "invalid_token" }, statusCode: 401));

        // The first posted id on the whitelist (else the first posted id) is the one signed in.
        app.MapPost("/api/launcher/discord-ipc-check", (IpcCheckRequest r) =>
        {
            var ids = r.DiscordIds ?? new List<string>();
            var id = ids.FirstOrDefault(settings.WhitelistedDiscordIds.Contains) ?? ids.FirstOrDefault() ?? "";
            var user = id == settings.DiscordUser.Id ? settings.DiscordUser : new DiscordUser(id, "", "", "");
            return Status(user, Issue(user));
        });

        // Discord's consent screen is skipped: the settings' user is signed in at once.
        app.MapGet("/api/discord-login", (int launcher_port) =>
            Results.Redirect($"http://127.0.0.1:{launcher_port}/callback/?token={Issue(settings.DiscordUser)}"));

        app.MapGet("/exam", () => Results.Content(
            $"<!doctype html><meta charset=\"utf-8\"><title>{settings.ServerName}</title><h1>Whitelist exam</h1><p>Stand-in page: whitelisting is set in citysettings.json.</p>",
            "text/html; charset=utf-8"));
        app.MapGet("/fix", () => Results.Content(
            $"<!doctype html><meta charset=\"utf-8\"><title>{settings.ServerName}</title><h1>Launcher fix</h1><p>Stand-in page: the current launcher build is at /downloads/{Path.GetFileName(settings.UpdatePath)}.</p>",
            "text/html; charset=utf-8"));

        app.MapGet("/downloads/{file}", (string file) =>
            settings.UpdatePath != "" && string.Equals(file, Path.GetFileName(settings.UpdatePath), StringComparison.OrdinalIgnoreCase)
                ? Results.File(settings.UpdatePath, "application/octet-stream", file)
                : Results.NotFound());
    }
}
