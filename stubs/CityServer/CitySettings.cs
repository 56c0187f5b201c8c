// Stands in for the city's own records: its ban list, Discord whitelist, server settings and
// launcher release, read once at start from citysettings.json (or the file given by --settings).
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CityServer;

public sealed record BannedHwid(string Hwid, int BanId, string Reason);

public sealed record DiscordUser(string Id, string Username, string GlobalName, string Avatar);

public sealed class CitySettings
{
    public string ServerName { get; init; } = "";
    public int Slots { get; init; }
    public string ClientId { get; init; } = "";
    public DiscordUser DiscordUser { get; init; } = new("", "", "", "");
    public List<string> WhitelistedDiscordIds { get; init; } = new();
    public List<BannedHwid> BannedHwids { get; init; } = new();
    /// <summary>The launcher build offered as the update; a relative path is taken from the working directory, stubs/CityServer under dotnet run.</summary>
    public string UpdateFile { get; init; } = "";
    public bool AutoUpdate { get; init; }

    /// <summary>Full path and lowercase SHA-256 hex of the update file; both "" without one.</summary>
    [JsonIgnore] public string UpdatePath { get; private set; } = "";
    [JsonIgnore] public string UpdateHash { get; private set; } = "";

    public BannedHwid? BanOf(string? hwid) =>
        BannedHwids.FirstOrDefault(b => string.Equals(b.Hwid, hwid, StringComparison.OrdinalIgnoreCase));

    public static CitySettings Load(string path)
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { ReadCommentHandling = JsonCommentHandling.Skip };
        var settings = JsonSerializer.Deserialize<CitySettings>(File.ReadAllText(path), options)!;
        if (settings.UpdateFile != "")
        {
            settings.UpdatePath = Path.GetFullPath(settings.UpdateFile);
            settings.UpdateHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(settings.UpdatePath))).ToLowerInvariant();
        }
        return settings;
    }
}
