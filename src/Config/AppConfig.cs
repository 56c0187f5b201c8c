/*
 * Holds launcher-wide settings: server identity, the FiveM connect endpoint, the gate-check API
 * and status URLs, and refresh timing. Load reads nothing from disk and returns only the defaults
 * built into the property initialisers.
 */
using System.Text.Json;

namespace FiveMLauncherAC.Config;

public sealed class AppConfig
{
    public string ServerName { get; set; } = "Maple Community";
    public string CityName { get; set; } = "Thành Phố Maple";
    public string Subtitle { get; set; } = "MAIN SERVER / FIVEM";

    public string FiveMConnectEndpoint { get; set; } = "play.example";

    public string WebsiteBaseUrl { get; set; } = "https://play.example";
    public string RequiredGuildId { get; set; } = "YOUR_GUILD_ID";
    public string RequiredWhitelistRoleId { get; set; } = "YOUR_WHITELIST_ROLE_ID";
    public string ApiBaseUrl { get; set; } = "http://play.example:30120/gate_check";
    public string FiveMServerStatusBaseUrl { get; set; } = "http://play.example:30120";

    public string LauncherVersion { get; set; } = "1.0.0";

    public int HeartbeatIntervalSeconds { get; set; } = 5;
    public int PlayerCountRefreshSeconds { get; set; } = 15;

    public bool BlockOnWarnings { get; set; } = false;

    /// <summary>
    /// Each call builds a new instance, so a change made to one instance is not seen through
    /// another.
    /// </summary>
    public static AppConfig Load()
    {
        return new AppConfig();
    }
}
