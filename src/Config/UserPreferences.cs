/*
 * Stores per-user launcher choices as indented JSON under the local application-data folder:
 * consent, tray, graphics, crosshair, Discord session and language. Load returns defaults when the
 * file is missing, unreadable or deserialises to null. Save writes the whole object back. Both
 * methods swallow every exception, so a failed read or write gives no error to the caller.
 */
using System;
using System.IO;
using System.Text.Json;

namespace FiveMLauncherAC.Config;

public sealed class UserPreferences
{
    private static string PrefsFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DalleZoLauncher",
        "user_prefs.json");

    public bool ConsentAccepted { get; set; } = false;
    public bool MinimiseToTray { get; set; } = true;
    public bool TrayNotifications { get; set; } = true;
    public bool UiEffectsEnabled { get; set; } = false;
    public string GraphicsMode { get; set; } = "LOW";
    public bool UiSoundEnabled { get; set; } = true;
    
    public bool SmoothPlayConsent { get; set; } = false;
    public bool TimerResolutionEnabled { get; set; } = false;
    public bool LowerBusyAppsEnabled { get; set; } = false;
    public bool StandbyRamCleanerEnabled { get; set; } = false;

    public bool CrosshairEnabled { get; set; } = false;
    public string CrosshairStyle { get; set; } = "Dot";
    public string CrosshairColor { get; set; } = "#FF2D95";
    public bool CrosshairGlowEnabled { get; set; } = true;
    public double CrosshairScale { get; set; } = 1.0;
    public double CrosshairThickness { get; set; } = 2.0;
    public double CrosshairGap { get; set; } = 4.0;
    public double CrosshairOpacity { get; set; } = 1.0;

    /// <summary>
    /// These are saved to the same file as the other settings and stay empty until something sets
    /// them.
    /// </summary>
    public string DiscordToken { get; set; } = "";
    public string DiscordId { get; set; } = "";
    public string DiscordDisplayName { get; set; } = "";
    public string DiscordUsername { get; set; } = "";
    public string DiscordAvatarUrl { get; set; } = "";
    public string Language { get; set; } = "vi"; // "vi" or "en"

    public static UserPreferences Load()
    {
        try
        {
            if (File.Exists(PrefsFilePath))
            {
                string json = File.ReadAllText(PrefsFilePath);
                // Properties absent from the JSON keep their initialiser values, so a file with
                // fewer keys still loads.
                var prefs = JsonSerializer.Deserialize<UserPreferences>(json);
                if (prefs != null) return prefs;
            }
        }
        catch { }
        return new UserPreferences();
    }

    public void Save()
    {
        try
        {
            string? dir = Path.GetDirectoryName(PrefsFilePath);
            if (!string.IsNullOrEmpty(dir))
            {
                // Creates the DalleZoLauncher folder on the first save and does nothing if it
                // already exists.
                Directory.CreateDirectory(dir);
            }
            string json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(PrefsFilePath, json);
        }
        catch { }
    }

    /// <summary>
    /// Any value other than "en", including empty or unknown codes, counts as Vietnamese; for
    /// example "fr" returns true.
    /// </summary>
    public bool IsVietnamese()
    {
        if (Language == "vi") return true;
        if (Language == "en") return false;
        // Default fallback
        return true;
    }
}
