using System.Text.Json;
using FiveMLauncherAC.Config;

namespace FiveMLauncherAC.Tests;

// Points LocalApplicationData (XDG_DATA_HOME on Linux, read per call) at a temp folder, so no
// other test may run beside these.
[CollectionDefinition("LocalAppDataEnv", DisableParallelization = true)]
public sealed class LocalAppDataEnvCollection { }

[Collection("LocalAppDataEnv")]
public sealed class UserPreferencesTests : IDisposable
{
    /// <summary>
    /// An unset variable is kept as "" and restored by removing it.
    /// </summary>
    private readonly string _oldXdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME") ?? "";
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own data folder.
    /// </summary>
    public UserPreferencesTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dir);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldXdg == "" ? null : _oldXdg);
        Directory.Delete(_dir, true);
    }

    private static string Json(UserPreferences p) => JsonSerializer.Serialize(p);

    [Fact]
    public void SaveThenLoad_KeepsWhatWasSet()
    {
        var prefs = new UserPreferences { Language = "en", MinimiseToTray = false, CrosshairScale = 1.5, DiscordId = "42" };
        prefs.Save();
        // Save writes DalleZoLauncher/user_prefs.json under the data folder.
        Assert.True(File.Exists(Path.Combine(_dir, "DalleZoLauncher", "user_prefs.json")));
        // Comparing the serialized JSON checks every public property without relying on equality
        // on the type.
        Assert.Equal(Json(prefs), Json(UserPreferences.Load()));
    }

    /// <summary>
    /// The default language is "vi". The literal "null" deserializes to null and must fall back
    /// like a missing or broken file.
    /// </summary>
    [Theory]
    [InlineData(null, "vi")]                    // no file
    [InlineData("{ not json", "vi")]
    [InlineData("null", "vi")]
    [InlineData("{\"Language\":\"en\"}", "en")] // absent keys keep their defaults
    public void Load_FallsBackToDefaults(string? fileText, string language)
    {
        if (fileText != null)
        {
            Directory.CreateDirectory(Path.Combine(_dir, "DalleZoLauncher"));
            File.WriteAllText(Path.Combine(_dir, "DalleZoLauncher", "user_prefs.json"), fileText);
        }
        Assert.Equal(Json(new UserPreferences { Language = language }), Json(UserPreferences.Load()));
    }

    /// <summary>
    /// Only lowercase "en" is English; "EN" and null count as Vietnamese.
    /// </summary>
    [Theory]
    [InlineData("vi", true)]
    [InlineData("en", false)]
    [InlineData("EN", true)]
    [InlineData(null, true)]
    public void IsVietnamese_OnlyExactEnIsEnglish(string? language, bool expected)
        => Assert.Equal(expected, new UserPreferences { Language = language! }.IsVietnamese());
}
