using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FiveMLauncherAC.Services;

/// <summary>
/// Public report model for unknown-EXE anti-cheat scan.
/// <see cref="Pid" /> and <see cref="AllPids" /> are excluded
/// when serialising findings to JSON.
/// </summary>
public sealed class UnknownExeFinding
{
    /// <summary>
    /// Process ids stay out of the serialized report. Only names, paths, signature, hash and
    /// product info are written.
    /// </summary>
    [JsonIgnore]
    public int Pid { get; init; }

    [JsonPropertyName("processName")]
    public string ProcessName { get; init; } = "";

    [JsonPropertyName("windowTitle")]
    public string WindowTitle { get; init; } = "";

    [JsonPropertyName("exePath")]
    public string ExePath { get; init; } = "";

    /// <summary>
    /// Unless set, a finding reports "Unsigned", and Sha256 stays an empty string.
    /// </summary>
    [JsonPropertyName("signatureStatus")]
    public string SignatureStatus { get; init; } = "Unsigned";

    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = "";

    [JsonPropertyName("productInfo")]
    public string ProductInfo { get; init; } = "";

    /// <summary>Internal book-keeping only — never written to the JSON report.</summary>
    [JsonIgnore]
    public List<int> AllPids { get; init; } = new();
}
