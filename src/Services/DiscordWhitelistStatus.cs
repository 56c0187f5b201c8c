/*
 * Immutable result of a Discord whitelist check: token, guild, role and web-approval flags,
 * profile fields and an error text.
 */
using System.Text.Json;
using Microsoft.Win32;
using System.Net.Http;

namespace FiveMLauncherAC.Services;

public record DiscordWhitelistStatus(
    bool Ok,
    bool TokenValid,
    bool Whitelisted,
    bool InGuild,
    bool HasWhitelistRole,
    bool WebApproved,
    string? DiscordId,
    string? Username,
    string? DisplayName,
    string? AvatarUrl,
    string? Error);
