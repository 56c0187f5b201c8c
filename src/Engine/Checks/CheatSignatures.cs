/*
 * Holds the keyword, file-name, signer and hash lists that the checks match against, plus helpers
 * that turn paths, certificate subjects and files into yes/no verdicts. The path, hash and file
 * helpers catch exceptions internally and return false or an empty string instead, so callers can
 * use them inside scan loops without their own guards. The graphics-mod recognizer runs the cheap
 * tests first: file name and extension, then size, version metadata and the MZ header. Only after
 * those does it read the file for hard cheat markers. Similarly, the hash-whitelist helper checks
 * the file name before hashing. ContainsToken supplies the word-boundary match that signer
 * comparison relies on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using FiveMLauncherAC.Services;

namespace FiveMLauncherAC.Engine.Checks;

/// <summary>
/// Shared signature lists and helpers used by the anti-cheat checks.
/// </summary>
internal static class CheatSignatures
{
    /// <summary>
    /// Each token is matched case-insensitively as a plain substring against the joined
    /// version-info fields in IsKnownGraphicsModFile, so a token anywhere in the product,
    /// description, company, internal or original name counts.
    /// </summary>
    private static readonly string[] KnownGraphicsModTokens =
    {
        "reshade", "crosire", "gshade", "enbseries", "boris vorontsov", "sweetfx", "specialk", "special k"
    };

    /// <summary>
    /// Compared with ordinal Contains against a path that has been lowercased and had forward
    /// slashes turned into backslashes, so entries must stay lowercase and use backslashes. The
    /// entry without a trailing separator also hits sibling folders whose names begin with temp.
    /// </summary>
    private static readonly string[] HotFolderMarkers =
    {
        "\\temp\\", "\\downloads\\", "\\desktop\\",
        "\\appdata\\local\\temp", "\\users\\public\\"
    };

    // Signature lists: critical cheat tools are kept apart from suspicious
    // developer/debugger/proxy tools so the latter are not treated as cheats.
public static readonly string[] CriticalProcessKeywords =
    {
        "eulen", "redengine", "skript.gg", "susano", "tzproject", "hxcheats",
        "cheatengine", "cheat engine", "xenos", "extreme injector", "gh injector",
        "kdmapper", "drvmap", "universaldumper", "fivemdumper"
    };

    public static readonly string[] ReviewDebuggerKeywords =
    {
        "x64dbg", "x32dbg", "ollydbg"
    };

    public static readonly string[] WarningDevToolKeywords =
    {
        "processhacker", "systeminformer", "dnspy", "ilspy", "dotpeek", "ghidra", "pestudio"
    };

    /// <summary>
    /// Case-insensitive set of system DLL names. A file name in this set marks a graphics-mod
    /// candidate, and CodeInjectionCheck keeps such files under scrutiny even inside a known
    /// install root.
    /// </summary>
    public static readonly HashSet<string> FiveMProxyDllNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "version.dll", "winmm.dll", "winhttp.dll", "dbghelp.dll", "dinput8.dll",
        "dxgi.dll", "d3d11.dll", "xinput1_3.dll", "xinput1_4.dll", "dsound.dll",
        "dwmapi.dll", "msimg32.dll", "wtsapi32.dll"
    };

    public static readonly string[] WarningSnifferKeywords =
    {
        "httpdebugger", "fiddler", "charles", "mitmproxy", "burpsuite", "proxifier"
    };

public static readonly string[] CheatSiteWindowTokens =
    {
        "eulen.cc", "eulen cheats", "redengine.eu", "skript.gg", "susano.re", "tzproject.com"
    };

/// <summary>
/// IsSignedByTrustedEntity compares each CN/O value against these entries, either as the whole
/// value or as a boundary-delimited token. Short two- or three-letter entries therefore only match
/// as separate words.
/// </summary>
public static readonly string[] TrustedOverlaySigners =
    {
        "microsoft", "nvidia", "advanced micro devices", "amd", "intel", "discord",
        "valve", "obs", "open broadcaster software", "hugh bailey", "overwolf", "medal",
        "ferox games", "plays.tv", "rockstar", "citizenfx", "cfx", "alexey nicolaychuk",
        "micro-star", "msi", "steelseries", "razer", "logitech", "corsair", "asus", "asustek",
        "gigabyte", "elgato", "streamlabs", "voicemod", "bandicam", "mirillis"
    };

    // Known-good ReShade builds, matched by exact file hash only (a new ReShade build produces a new hash, so this doesn't over-whitelist).
    public static readonly HashSet<string> WhitelistedReShadeDllHashes = new(StringComparer.OrdinalIgnoreCase)
    {
        "b2945c29e7095491a901746b400e58db9b1592ab092bacf2a888ce37f02d08da"
    };

    /// <summary>Case-insensitive, directory-boundary-safe path prefix check.</summary>
    public static bool PathStartsWithDirectory(string? filePath, string? dirPath)
    {
        // A null or blank value on either side means "not contained" rather than an exception.
        if (string.IsNullOrWhiteSpace(filePath) || string.IsNullOrWhiteSpace(dirPath))
        {
            return false;
        }

        try
        {
            var fullFilePath = Path.GetFullPath(filePath);
            // Trimming and then re-adding exactly one separator makes the prefix end at a
            // directory boundary. For dir C:\Games the prefix is C:\Games\, so C:\Games\x.dll
            // matches but C:\GamesExtra\x.dll does not.
            var normalizedDir = Path.GetFullPath(dirPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                                + Path.DirectorySeparatorChar;
            return fullFilePath.StartsWith(normalizedDir, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // GetFullPath throws on malformed or over-long paths; such paths are treated as
            // outside the directory.
            return false;
        }
    }

    /// <summary>
    /// True when the certificate subject contains a trusted publisher/product token. The subject is
    /// parsed into its distinguished-name components rather than substring-matching the whole string,
    /// so a subject that merely *contains* e.g. "O=Microsoft Corporation" somewhere else does not qualify.
    /// Only CN/O components are inspected, so a trusted string appearing in a different RDN never qualifies.
    /// </summary>
    public static bool IsSignedByTrustedEntity(string? signerSubject, IEnumerable<string> trustedEntities)
    {
        if (string.IsNullOrWhiteSpace(signerSubject))
        {
            return false;
        }

        // Collects only CN and O values; every other attribute in the subject is ignored.
        var nameValues = new List<string>();
        try
        {
            // Format(true) puts each relative distinguished name on its own line, so splitting on
            // CR/LF yields one ATTR=value entry per line. The constructor throws for text that is
            // not a distinguished name, which sends control to the regex fallback below.
            foreach (var raw in new X500DistinguishedName(signerSubject).Format(true).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var component = raw.Trim();
                var eq = component.IndexOf('=');
                // A result of eq <= 0 skips lines that have no '=' or have an empty attribute
                // name.
                if (eq <= 0)
                {
                    continue;
                }

                var attribute = component.Substring(0, eq).Trim().ToUpperInvariant();
                if (attribute != "CN" && attribute != "O")
                {
                    continue;
                }

                // Surrounding quotes are stripped, so a quoted value such as "Foo, Ltd" is
                // compared by its content.
                var value = component[(eq + 1)..].Trim().Trim('"');
                if (!string.IsNullOrWhiteSpace(value))
                {
                    nameValues.Add(value);
                }
            }
        }
        catch
        {
            // Not a parseable distinguished-name string — extract CN/O components with a regex, never the whole blob.
            foreach (Match m in Regex.Matches(signerSubject, "(?:^|,\\s*)(?:CN|O)=(\"[^\"]+\"|[^,]+)", RegexOptions.IgnoreCase))
            {
                // Group 1 is either a quoted run or everything up to the next comma. CN or O only
                // counts at the very start or right after a comma, so text such as XCN= is not
                // picked up.
                var value = m.Groups[1].Value.Trim().Trim('"');
                if (!string.IsNullOrWhiteSpace(value))
                {
                    nameValues.Add(value);
                }
            }
        }

        // If no CN/O value was found the subject is untrusted, even if a trusted word appears
        // elsewhere in it.
        if (nameValues.Count == 0)
        {
            return false;
        }

        foreach (var name in nameValues)
        {
            foreach (var trusted in trustedEntities)
            {
                // Each name is tried against the entries in the caller's order, and the first
                // exact or token hit returns true. For example, O=Example Corp matches the entry
                // "example" as a token, but O=Examples Corp does not, because the letter after the
                // token breaks the boundary.
                if (name.Equals(trusted, StringComparison.OrdinalIgnoreCase) || ContainsToken(name, trusted))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the lowercase hex SHA-256 of a file. It returns an empty string when the file is
    /// missing, larger than 80 MiB (80 * 1024 * 1024 = 83,886,080 bytes) or unreadable, and callers
    /// test for empty before using the result.
    /// </summary>
    public static string ComputeFileSha256Safe(string filePath)
    {
        try
        {
            var fi = new FileInfo(filePath);
            if (!fi.Exists || fi.Length > 80 * 1024 * 1024)
            {
                return string.Empty;
            }

            using var stream = File.OpenRead(filePath);
            // Convert.ToHexString produces uppercase; lowering it keeps reported hashes uniform
            // with the lowercase whitelist entry.
            return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// True when this exact dxgi.dll / d3d11.dll file hash is a known-good ReShade build.
    /// Identity is the full-file SHA256 (see <see cref="WhitelistedReShadeDllHashes"/>), so a tampered DLL that
    /// keeps the legit filename still fails.
    /// </summary>
    public static bool IsWhitelistedReShadeDll(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }

        var name = Path.GetFileName(filePath);
        // Only these two file names are considered, so a file whose hash is whitelisted but which
        // has any other name is rejected.
        if (!name.Equals("dxgi.dll", StringComparison.OrdinalIgnoreCase)
            && !name.Equals("d3d11.dll", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var hash = ComputeFileSha256Safe(filePath);
        // The emptiness test keeps an unreadable or oversized file from ever reaching the set
        // lookup.
        return !string.IsNullOrEmpty(hash) && WhitelistedReShadeDllHashes.Contains(hash);
    }

    public static bool IsInHotFolder(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        var lower = path.Replace('/', '\\').ToLowerInvariant();
        return HotFolderMarkers.Any(m => lower.Contains(m, StringComparison.Ordinal));
    }

    /// <summary>
    /// Recognizes ReShade / GShade / ENBSeries / SweetFX files and the Microsoft HLSL shader compiler
    /// by their file name and FileVersionInfo metadata.
    /// </summary>
    public static bool IsKnownGraphicsModFile(string? filePath, out string label)
    {
        label = string.Empty;
        try
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return false;
            }

            // A file in a hot folder never qualifies as a graphics mod, whatever its metadata
            // says.
            if (IsInHotFolder(filePath))
            {
                return false;
            }

            var fileName = Path.GetFileName(filePath);
            var ext = Path.GetExtension(fileName).ToLowerInvariant();
            // Three name shapes are admitted: a proxy-DLL name or a name with the mod prefix, an
            // add-on extension, or the shader-compiler prefix. Anything else is rejected here,
            // before any content is read.
            var looksLikeGraphicsModFile = FiveMProxyDllNames.Contains(fileName)
                || fileName.StartsWith("reshade", StringComparison.OrdinalIgnoreCase);
            var looksLikeReShadeAddon = ext is ".addon64" or ".addon";
            var looksLikeShaderCompiler = fileName.StartsWith("d3dcompiler_", StringComparison.OrdinalIgnoreCase);
            if (!looksLikeGraphicsModFile && !looksLikeReShadeAddon && !looksLikeShaderCompiler)
            {
                return false;
            }

            var info = new FileInfo(filePath);
            // Files under 4096 bytes or over 80 MiB are rejected; the upper bound is the same one
            // the hashing helper uses.
            if (info.Length < 4096 || info.Length > 80 * 1024 * 1024)
            {
                return false;
            }

            var vi = FileVersionInfo.GetVersionInfo(filePath);
            // Null version fields interpolate as empty text, so meta is the space-joined text of
            // whichever fields exist.
            var meta = $"{vi.ProductName} {vi.FileDescription} {vi.CompanyName} {vi.InternalName} {vi.OriginalFilename}";

            // The compiler branch returns in both outcomes and never reaches the mod-token test
            // below. It needs both words in the metadata and no hard cheat marker.
            if (looksLikeShaderCompiler)
            {
                if (meta.Contains("microsoft", StringComparison.OrdinalIgnoreCase)
                    && meta.Contains("hlsl", StringComparison.OrdinalIgnoreCase)
                    && !UnknownExeMonitor.ContainsHardCheatMarker(filePath))
                {
                    label = "DirectX HLSL Compiler";
                    return true;
                }

                return false;
            }

            var metadataLooksRight = KnownGraphicsModTokens.Any(t => meta.Contains(t, StringComparison.OrdinalIgnoreCase));
            // An add-on whose own metadata has no token is still accepted if its folder also holds
            // the mod's ini file or a dxgi.dll.
            if (!metadataLooksRight && looksLikeReShadeAddon)
            {
                var dir = Path.GetDirectoryName(filePath);
                metadataLooksRight = !string.IsNullOrEmpty(dir)
                    && (File.Exists(Path.Combine(dir, "ReShade.ini")) || File.Exists(Path.Combine(dir, "dxgi.dll")));
            }

            if (!metadataLooksRight)
            {
                return false;
            }

            var head = new byte[2];
            using (var stream = File.OpenRead(filePath))
            {
                // The first two bytes must be the DOS MZ signature, so a renamed non-PE file is
                // rejected even when its metadata matched.
                if (stream.Read(head, 0, 2) != 2 || head[0] != (byte)'M' || head[1] != (byte)'Z')
                {
                    return false;
                }
            }

            // The hard-marker scan is the last gate, reached only after every cheaper test has
            // passed.
            if (UnknownExeMonitor.ContainsHardCheatMarker(filePath))
            {
                return false;
            }

            // The first label is used only when the metadata mentions enb and does not mention the
            // other mod. Metadata that contains both words gets the second label.
            label = meta.Contains("enb", StringComparison.OrdinalIgnoreCase)
                && !meta.Contains("reshade", StringComparison.OrdinalIgnoreCase)
                ? "ENBSeries"
                : "ReShade";
            return true;
        }
        catch
        {
            // Any I/O or version-info failure returns false with the label left empty.
            return false;
        }
    }

    /// <summary>
    /// Case-insensitive token match with a generic name-boundary guard: the token must not be
    /// immediately preceded or followed by a letter or digit (ASCII classes).
    /// </summary>
    public static bool ContainsToken(string? input, string token)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        // Escaping makes dots and other symbols in the token match literally. The lookarounds test
        // only ASCII letters and digits, and IgnoreCase lets them cover uppercase too, so '-',
        // '.', a space or a non-ASCII letter counts as a boundary. For example, token abc matches
        // "ABC Ltd" but not "ABCD".
        var pattern = "(?<![a-z0-9])" + Regex.Escape(token) + "(?![a-z0-9])";
        return Regex.IsMatch(input, pattern, RegexOptions.IgnoreCase);
    }
}
