/*
 * Finds running executables and script hosts that look like cheats, injectors or game-client
 * modifiers, and reports them with screenshots. The static scans list processes, skip this
 * launcher and trusted system paths, and pass the rest to GetCachedExeVerdict. That method checks
 * the Authenticode signature and calls InspectBinaryDetails, which checks version-resource text
 * and then runs a cached byte scan for markers, API names, embedded PyInstaller archives and
 * packer sections. Each verdict carries a critical hit, a packer warning, or neither, and the two
 * tiers handle these differently. The instance method PollAndReportAsync runs the non-critical
 * tier behind a non-waiting gate and a six-second throttle, uploads new findings, and remembers
 * path-and-hash keys the server accepted. Static caches keyed by path, size and write time let
 * repeated scans skip files that have not changed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using FiveMLauncherAC.Engine;
using FiveMLauncherAC.Engine.Checks;

namespace FiveMLauncherAC.Services;

/// <summary>
/// The instance holds only reporting state: the gate, the reported keys and the last report time.
/// Every scan, check and cache is static, so callers can run the tiers without an instance.
/// </summary>
public sealed class UnknownExeMonitor
{
    /// <summary>
    /// This semaphore has one slot. PollAndReportAsync waits on it with a zero timeout, so a call
    /// that overlaps a running poll returns at once instead of queueing behind it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Holds lowercased "path|sha256" keys of findings the server accepted.
    /// ScanForUnknownVisibleExes leaves these out, and ResetReportedHistory empties the set so
    /// every finding becomes reportable again.
    /// </summary>
    private readonly HashSet<string> _reportedKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set after every report attempt, accepted or not. MinValue makes the first poll pass the
    /// six-second throttle.
    /// </summary>
    private DateTime _lastReportUtc = DateTime.MinValue;

    /// <summary>
    /// Passed to CheatSignatures.IsSignedByTrustedEntity together with the signer name. A binary
    /// with a valid signature whose signer matches skips all version-resource and byte inspection.
    /// </summary>
    public static readonly string[] TrustedVendors = {
        "microsoft", "google", "discord", "valve", "nvidia", "advanced micro devices", "amd", "intel",
        "mozilla", "brave", "opera", "obs", "riot", "epic games", "electronic arts", "rockstar", "citizenfx", "cfx",
        "spotify", "logitech", "razer", "corsair", "steelseries", "asus", "asustek", "micro-star", "msi", "gigabyte", "realtek",
        "zalo", "vng", "garena", "adobe", "jetbrains", "github", "7-zip", "winrar", "win.rar", "rarlab", "bandisoft", "teamviewer",
        "anydesk", "parsec", "overwolf", "medal", "ferox games", "plays.tv", "open broadcaster software", "jordan vale",
        "morgan reed", "mirillis", "voicemod", "wallpaper engine", "voidtools", "cloudflare", "tailscale",
        "wireguard", "openvpn", "sharex", "lightshot", "notepad++", "python software foundation", "node.js", "docker",
        "exitlag", "gearup", "noping", "streamlabs", "elgato", "hyperx", "nahimic", "malwarebytes", "kaspersky", "bitdefender", "eset", "avast", "avg",
        "videolan", "telegram", "meta platforms", "bytedance", "capcut", "oracle", "eclipse", "sublimetext", "blizzard",
        "ubisoft", "tencent", "riot", "hoyoverse", "bandicam"
    };

    /// <summary>
    /// Process names, without ".exe", that are passed when their binary has no critical hit. A
    /// critical hit still reports them. CollectRuntimeChildFindings uses the set the same way, and
    /// lookups ignore case.
    /// </summary>
    public static readonly HashSet<string> IgnoredSafeProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "BunnyLauncher", "FiveMLauncherAC", "FiveM", "GTA5", "conhost", "cmd", "powershell", "pwsh", "svchost", "explorer",
        "SearchHost", "StartMenuExperienceHost", "ShellExperienceHost", "TextInputHost", "ApplicationFrameHost",
        "SystemSettings", "Taskmgr", "LockApp", "UniKey", "UniKeyNT", "EVKey", "EVKey64", "EVKey32", "GoTiengViet",
        "xampp-control", "httpd", "mysqld", "filezilla", "laragon", "heidisql", "dbeaver", "putty", "winscp", "idman",
        "qbittorrent", "fdm", "ultraview", "ultraviewer", "radmin", "rvpn", "zerotier", "potplayer", "potplayermini64", "vlc",
        "greenshot", "sharex", "obsidian", "notion", "zalo", "telegram", "coccoc", "firefox", "chrome", "msedge", "Discord",
        "RTSS", "MSIAfterburner", "HWiNFO64", "CPUZ", "GPUZ", "Soundpad", "TranslucentTB", "Rainmeter", "Lively",
        "DS4Windows", "Everything", "v2rayN", "clash-verge", "Code", "Antigravity", "language_server_windows_x64", "dotnet",
        "node", "git", "crashpad_handler", "msedgewebview2", "audiodg", "dwm"
    };

    /// <summary>
    /// Matched through CheatSignatures.ContainsToken against the file name and version-resource
    /// fields, and by plain substring against PyInstaller entry names and decompressed script text.
    /// A hit in the version fields is critical before any file bytes are read.
    /// </summary>
    private static readonly string[] SuspiciousKeywords = {
        "spoofer", "aimbot", "wallhack", "triggerbot", "xenos", "kdmapper", "drvmap", "eulen", "redengine", "susano",
        "skript.gg", "hxcheats", "tzproject", "cheatengine", "cheat engine", "extreme injector", "gh injector",
        "qchanger", "q changer", "q-changer", "fivem changer", "skin changer", "azura blades", "azurablades", "azurabladesfm",
        "fast_exact", "universaldumper", "fivemdumper", "fxap_engine"
    };

    /// <summary>
    /// Used only inside embedded PyInstaller archives, against entry names and decompressed script
    /// or module content. Any hit is a critical result. The entries with backslashes match
    /// path-like entry names.
    /// </summary>
    private static readonly string[] FiveMModifierKeywords = {
        "qchanger", "qchange", "q changer", "logo_mode_qchanger", "logo_qchange_title", "fivem.app", "fivem_gtaprocess",
        "citizenfx", "reshade", "soundpack", "timecycle", "bloodfx", "fpsboost", "nobush", "no-bush",
        "fivem_b", "citizen\\platform", "citizen\\common", "mods\\update"
    };

    /// <summary>
    /// Searched case-insensitively in both the ASCII and the UTF-16 decoding of the whole file. A
    /// hit is critical whatever the signature status. Only binaries signed by a trusted vendor skip
    /// it, because they never reach the byte scan. This list is the entire check of
    /// ContainsHardCheatMarker.
    /// </summary>
    private static readonly string[] DeepBinaryCheatMarkers = {
        "redENGINE", "Skript.gg", "Susano", "TZProject", "HXCheats", "AzuraBlades", "Azura Blades",
        "FAST_EXACT", "UniversalDumper", "fxap_engine", "run_fix_stream"
    };

    /// <summary>
    /// Critical only when the same file also contains a game-target string. Otherwise the first
    /// marker becomes a warning text, and that warning is returned only for unsigned files where
    /// every stronger unsigned check found nothing.
    /// </summary>
    private static readonly string[] ConditionalCheatMarkers = {
        "Blackbone", "kdmapper", "iqvw64e.sys", "MmUnloadedDrivers", "PiDDBCacheTable", "dbk64.sys", "vehdebug-x86_64",
        "Extreme Injector", "GH Injector", "Cheat Engine", "CETrainer"
    };

    /// <summary>
    /// Compared by substring with CompanyName, and only for unsigned files that had no keyword hit.
    /// An unsigned file that claims one of these companies is critical.
    /// </summary>
    private static readonly string[] ImpersonatedCompanies = {
        "microsoft corporation", "google llc", "discord inc", "nvidia corporation", "valve corporation", "rockstar games", "citizenfx"
    };

    // ===== Chống giả mạo CyberSoft / NetBar (Anti-CyberSoft-Impersonation) =====
    // Các tiến trình tiện ích của CÁC QUÁN NET THẬT (BarClient, NBMSClient, GameMenu, ...). Các phần mềm hack giả danh
    // CyberSoft thường bắt chước chính xác tên tiến trình này, nên phải KHÔNG được bỏ qua nếu file nằm lậu ở ngoài thư mục cài đặt gốc.
    private static readonly HashSet<string> CyberCafeBillingProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "BarClientView", "BarClient", "BarClientUpdate", "NBMSClient", "GameMenu", "CSMClient", "GCafePro", "GCafeClient",
        "iCafeMenu", "ClientMain", "GameLauncher"
    };

    // Các đường dẫn cài đặt CHÍNH THỨC của tiến trình tiện ích net.
    private static readonly string[] CyberCafeFolderMarkers =
    {
        @"\nbmsclient\", @"\bclient\", @"\icafe", @"\gcafe", @"\csmclient\", @"\ccboot\"
    };

    // ===== Monitor kịch bản Script / Cổng chẩn đoán thời gian thực =====
    // Các trình thông dịch / shell host thường được dùng để nạp và thực thi bộ nhớ của các cheat script Python/JS/PS.
    private static readonly HashSet<string> ScriptOrShellHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "python", "pythonw", "py", "powershell", "pwsh", "cmd", "node", "deno", "bun", "wscript", "cscript", "mshta"
    };

    // Các marker dành riêng cho NỘI DUNG FILE TỆP KỊCH BẢN (cheat script on disk).
    private static readonly string[] ScriptCheatKeywords =
    {
        "azurablades", "azura blades", "azurabladesfm", "fast_exact", "qchanger", "q changer", "eulen", "redengine", "susano",
        "skript.gg", "hxcheats", "tzproject", "kdmapper", "cheatengine", "universaldumper", "fxap_engine",
        "decryptor.js", "run_fix_stream.js"
    };

    // Các cụm khóa quá đặc thù (không bao giờ xuất hiện thông thường trên dòng lệnh của admin/dev)
    // chỉ dùng để quét QUA CÂU LỆNH CHẠY của các tiến trình trung gian (wrappers).
    private static readonly string[] CommandLineOnlyStrictTokens =
    {
        "azurabladesfm", "fast_exact", "universaldumper", "fxap_engine", "decryptor.js", "run_fix_stream.js"
    };

    // Bộ lọc lệnh admin / development / grep benign: các lệnh tìm kiếm (grep, Select-String, Get-FileHash, Get-ChildItem, ...)
    // không được tính là cheat khi không kèm file kịch bản cục bộ.
    private static readonly string[] BenignAdminCommandIndicators =
    {
        "select-string", "get-filehash", "get-childitem", "findstr", "rg ", "grep ", "fivemlauncherac", "dallezolauncher", @"\.gemini\antigravity", "dotnet ", "git "
    };

    // Cặp marker FiveM target + memory API: chỉ được vạch trúng khi có cả hai.
    private static readonly string[] ScriptFiveMTargets = { "fivem_gtaprocess", "fivem_b", "grcwindow", "fivem.exe" };
    /// <summary>
    /// Pairs with ScriptFiveMTargets in MatchCheatMarkersInText. An API name counts only in text
    /// that also names a target. The array order decides the label: text with both "pymem" and
    /// "readprocessmemory" is labelled "FiveM+pymem".
    /// </summary>
    private static readonly string[] ScriptMemoryApis = { "pymem", "readprocessmemory", "writeprocessmemory", "ntwritevirtualmemory", "virtualallocex", "virtualqueryex", "createremotethread" };

    // ===== Quét web cheat / trang điều khiển cheat đang mở trên trình duyệt =====
    // Vạch thẳng theo TIÊU ĐỀ CỬA SỔ.
    private static readonly string[] WebCheatWindowTokens =
    {
        "azura blades", "azurablades", "azurabladesfm", "eulen.cc", "redengine.eu", "skript.gg", "susano.re",
        "tzproject.com", "hxcheats"
    };

    // Các trình duyệt / IDE: tiêu đề cửa sổ dính token chỉ được đánh dấu [REVIEW].
    private static readonly HashSet<string> BrowserAndIdeProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "chrome", "msedge", "coccoc", "firefox", "brave", "opera", "discord", "code", "antigravity"
    };

    /// <summary>
    /// Keyed by "path|length|lastWriteTicks", so a rewritten file gets a new key and a fresh
    /// verdict. Each entry stores the signature result, both scan results and the hash. The whole
    /// dictionary is cleared once it holds more than 1500 entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CachedExeVerdict> _verdictCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// This is a plain Dictionary, so every read and write goes through _cacheLock. It caches only
    /// the byte-scan stage, with the same key shape as the verdict cache.
    /// </summary>
    private static readonly Dictionary<string, BinaryScanResult> _binaryScanCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object _cacheLock = new();
    /// <summary>
    /// Maps the PID of a script host whose command line and script were found clean to that
    /// process's start ticks. An entry counts only while the same PID still reports the same start
    /// time, so a reused PID is checked again.
    /// </summary>
    private static readonly ConcurrentDictionary<int, long> _cleanScriptPidCache = new();
    /// <summary>
    /// Maps each PID of the verified-PID cache to the start ticks of the instance that was
    /// verified, so a reused PID is not skipped through the cache.
    /// </summary>
    private static readonly ConcurrentDictionary<int, long> _verifiedPidStartTicks = new();

    /// <summary>
    /// Sha256 is "" when hashing was skipped for a signed file with no hits. It is "N/A" when the
    /// file was missing, larger than 80 MiB or could not be read.
    /// </summary>
    private sealed record CachedExeVerdict(bool IsSigned, string? Signer, string? CriticalHit, string? PackerWarningHit, string Sha256);

    /// <summary>
    /// CriticalHit means a blocking reason and PackerWarningHit a softer one. When both are null,
    /// nothing was found.
    /// </summary>
    private sealed record BinaryScanResult(string? CriticalHit, string? PackerWarningHit);

    /// <summary>
    /// Both conditions must hold: the name is one of the billing process names, and the lowercased
    /// path contains one of the install-folder markers. For example, "D:/NBMSClient/NBMSClient.exe"
    /// becomes "d:\nbmsclient\nbmsclient.exe", which contains "\nbmsclient\", so it passes. The
    /// same file copied to a Desktop folder does not. When procName is null, the name comes from
    /// the file name.
    /// </summary>
    private static bool IsTrustedCyberCafeClient(string exePath, string? procName = null)
    {
        if (string.IsNullOrWhiteSpace(exePath))
        {
            return false;
        }
        string name = procName ?? Path.GetFileNameWithoutExtension(exePath);
        if (!CyberCafeBillingProcessNames.Contains(name))
        {
            return false;
        }
        // Forward slashes are turned into backslashes before the marker search, because every
        // marker is written with backslashes.
        string lower = exePath.Replace('/', '\\').ToLowerInvariant();
        return CyberCafeFolderMarkers.Any(m => lower.Contains(m, StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns true for this launcher's own executable, for the two name-and-folder pairs, for
    /// anything under the Windows folder except Windows\Temp, and for anything under WindowsApps or
    /// the Defender data folder. No signature is checked here, so these paths pass before any scan.
    /// </summary>
    public static bool IsSelfOrTrustedSystemPath(string exePath, string procName)
    {
        string currentExe = Environment.ProcessPath ?? "";
        if (!string.IsNullOrEmpty(currentExe))
        {
            try
            {
                // GetFullPath normalizes relative segments before the case-insensitive comparison.
                // An exception from a malformed path is swallowed, and the folder checks below
                // still run.
                if (Path.GetFullPath(exePath).Equals(Path.GetFullPath(currentExe), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            catch { }
        }

        // A process named with this prefix passes on its name only from FiveM's own folder, and one
        // with this exact name only from beside this launcher.
        if ((procName.StartsWith("FiveM_", StringComparison.OrdinalIgnoreCase) &&
             CheatSignatures.PathStartsWithDirectory(exePath, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FiveM"))) ||
            (procName.Equals("BunnyLauncher", StringComparison.OrdinalIgnoreCase) &&
             CheatSignatures.PathStartsWithDirectory(exePath, Path.GetDirectoryName(currentExe))))
        {
            return true;
        }

        // Windows\Temp is carved out below, so a binary placed there is still scanned even though
        // it lies under the Windows folder.
        string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        string winTemp = Path.Combine(winDir, "Temp");
        string winAppsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WindowsApps");
        string winDefenderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Windows Defender");

        if ((CheatSignatures.PathStartsWithDirectory(exePath, winDir) && !CheatSignatures.PathStartsWithDirectory(exePath, winTemp)) ||
            CheatSignatures.PathStartsWithDirectory(exePath, winAppsFolder) ||
            CheatSignatures.PathStartsWithDirectory(exePath, winDefenderPath))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns only the critical result, through the same trusted-signer shortcut and byte-scan
    /// cache as the verdict path.
    /// </summary>
    public static string? InspectRenamedOrCheatBinary(string exePath, bool isSigned, string? signer)
    {
        return InspectBinaryDetails(exePath, isSigned, signer).CriticalHit;
    }

    /// <summary>
    /// Runs the same marker search as the first step of ScanExeBinaryBytes, but on any file, with
    /// no cache and no signature shortcut. Missing files, empty files, files over 64 MiB and read
    /// errors all return false.
    /// </summary>
    public static bool ContainsHardCheatMarker(string filePath)
    {
        try
        {
            FileInfo fi = new FileInfo(filePath);
            if (!fi.Exists || fi.Length == 0 || fi.Length > 64L * 1024 * 1024)
            {
                return false;
            }

            byte[] data = File.ReadAllBytes(filePath);
            // The ASCII decoding turns every byte into one char, so narrow strings appear as text.
            // The UTF-16 decoding pairs bytes, so wide strings stored at even offsets appear as
            // text. Searching both covers each kind of storage.
            string asciiText = Encoding.ASCII.GetString(data);
            string utf16Text = Encoding.Unicode.GetString(data);

            foreach (string marker in DeepBinaryCheatMarkers)
            {
                if (asciiText.Contains(marker, StringComparison.OrdinalIgnoreCase) ||
                    utf16Text.Contains(marker, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Runs three stages in order: the trusted-signer shortcut, the version-resource checks, and
    /// then the byte scan. The version-resource checks run on every call. Only the byte scan is
    /// cached.
    /// </summary>
    private static BinaryScanResult InspectBinaryDetails(string exePath, bool isSigned, string? signer)
    {
        // Both conditions are needed: a valid signature and a signer that matches a trusted
        // vendor. An unsigned file that only claims a trusted company goes on to the
        // forged-company check below.
        if (isSigned && CheatSignatures.IsSignedByTrustedEntity(signer, TrustedVendors))
        {
            return new BinaryScanResult(null, null);
        }

        string? preCriticalHit = null;
        try
        {
            var versionInfo = FileVersionInfo.GetVersionInfo(exePath);
            // The file name is checked alongside the resource fields, so a renamed binary with
            // clean resources is still tested by its name, and a clean name does not hide matching
            // resource text.
            string[] textFields = new[] {
                Path.GetFileNameWithoutExtension(exePath),
                versionInfo.OriginalFilename ?? "",
                versionInfo.InternalName ?? "",
                versionInfo.ProductName ?? "",
                versionInfo.FileDescription ?? "",
                versionInfo.CompanyName ?? ""
            };

            foreach (string kw in SuspiciousKeywords)
            {
                if (textFields.Any(f => CheatSignatures.ContainsToken(f, kw)))
                {
                    preCriticalHit = $"Cheat/injector signature '{kw}' in {Path.GetFileName(exePath)} (Original: {versionInfo.OriginalFilename})";
                    break;
                }
            }

            // Runs only for unsigned files with a non-blank CompanyName. A signed file that names
            // one of these companies is never flagged by this check.
            if (preCriticalHit == null && !isSigned && !string.IsNullOrWhiteSpace(versionInfo.CompanyName))
            {
                foreach (string company in ImpersonatedCompanies)
                {
                    if (versionInfo.CompanyName.Contains(company, StringComparison.OrdinalIgnoreCase))
                    {
                        preCriticalHit = $"Forged unsigned PE claiming company '{versionInfo.CompanyName}'";
                        break;
                    }
                }
            }
        }
        catch { }

        // A metadata hit returns before the file is read, so no byte-scan cache entry is written
        // for it.
        if (preCriticalHit != null)
        {
            return new BinaryScanResult(preCriticalHit, null);
        }

        try
        {
            FileInfo peFileInfo = new FileInfo(exePath);
            // Files over 64 MiB, and empty or missing files, get a clean result that is not
            // cached.
            if (!peFileInfo.Exists || peFileInfo.Length == 0 || peFileInfo.Length > 64L * 1024 * 1024)
            {
                return new BinaryScanResult(null, null);
            }

            // The length and last-write ticks are part of the key. Replacing a file at the same
            // path with a new write time misses the cache and triggers a rescan.
            string cacheKey = $"{exePath}|{peFileInfo.Length}|{peFileInfo.LastWriteTimeUtc.Ticks}";
            // The lock covers only the lookup and the store. The scan runs outside it, so two
            // callers can scan the same file at once, and the later store overwrites the earlier
            // one with an equal result.
            lock (_cacheLock)
            {
                if (_binaryScanCache.TryGetValue(cacheKey, out BinaryScanResult? cached))
                {
                    return cached;
                }
            }

            var result = ScanExeBinaryBytes(exePath, isSigned);
            lock (_cacheLock)
            {
                // The whole cache is dropped once it holds more than 500 entries, which bounds its
                // memory.
                if (_binaryScanCache.Count > 500) _binaryScanCache.Clear();
                _binaryScanCache[cacheKey] = result;
            }
            return result;
        }
        catch
        {
            return new BinaryScanResult(null, null);
        }
    }

    /// <summary>
    /// The first check that matches returns, in this order: deep markers, dumper strings, target
    /// plus write or inject API, and conditional marker plus target. Unsigned files then face, in
    /// order, the injector API trio, driver-load names, the PyInstaller archive, the PyInstaller
    /// and packer warnings, and finally the conditional-marker warning. Any exception gives a clean
    /// result.
    /// </summary>
    private static BinaryScanResult ScanExeBinaryBytes(string exePath, bool isSigned)
    {
        try
        {
            byte[] data = File.ReadAllBytes(exePath);
            string asciiText = Encoding.ASCII.GetString(data);
            string utf16Text = Encoding.Unicode.GetString(data);

            // 1) Marker nghiêm trọng (không phụ thuộc vào signature hay đường dẫn): redENGINE, Skript.gg, Susano, TZProject, HXCheats,
            //    AzuraBlades / FAST_EXACT, FiveM dumper (FXAP).
            foreach (string marker in DeepBinaryCheatMarkers)
            {
                if (asciiText.Contains(marker, StringComparison.OrdinalIgnoreCase) ||
                    utf16Text.Contains(marker, StringComparison.OrdinalIgnoreCase))
                {
                    return new BinaryScanResult($"Binary signature '{marker}' found inside {Path.GetFileName(exePath)}", null);
                }
            }

            // 2) File có chứa string FiveM/GTA hay không.
            bool containsGameTarget = asciiText.Contains("FiveM_GTAProcess", StringComparison.OrdinalIgnoreCase) ||
                                      utf16Text.Contains("FiveM_GTAProcess", StringComparison.OrdinalIgnoreCase) ||
                                      asciiText.Contains("grcWindow", StringComparison.Ordinal) ||
                                      utf16Text.Contains("grcWindow", StringComparison.Ordinal);

            // 3) FiveM resource dumper: token CitizenFX + getConfiguration / grants_token.
            if (asciiText.Contains("X-CitizenFX-Token", StringComparison.OrdinalIgnoreCase) &&
                (asciiText.Contains("getConfiguration", StringComparison.OrdinalIgnoreCase) || asciiText.Contains("grants_token", StringComparison.OrdinalIgnoreCase)))
            {
                // Only the ASCII decoding is searched for this dumper pair, so these strings
                // stored only as UTF-16 do not trigger it.
                return new BinaryScanResult($"FiveM resource dumper detected ({Path.GetFileName(exePath)})", null);
            }

            // 4) FiveM Memory-Injector: FiveM target + API ghi bộ nhớ / tạo thread từ xa.
            if (containsGameTarget)
            {
                // These API names are matched case-sensitively in the ASCII text, which is how
                // import names are stored in a PE file. Any one of the four names is enough once a
                // game target is present.
                bool hasWriteOrInjectApi = asciiText.Contains("WriteProcessMemory", StringComparison.Ordinal) || asciiText.Contains("NtWriteVirtualMemory", StringComparison.Ordinal) || asciiText.Contains("CreateRemoteThread", StringComparison.Ordinal) || asciiText.Contains("VirtualAllocEx", StringComparison.Ordinal);
                if (hasWriteOrInjectApi)
                {
                    return new BinaryScanResult($"FiveM memory-injection binary detected ({Path.GetFileName(exePath)})", null);
                }
            }

            // 5) Các tool chuẩn (Cheat Engine / kdmapper / Blackbone) chỉ chặn nếu thực sự trỏ vào FiveM.
            //    Không chặn riêng lẻ — để tránh FP với DLL dùng cho dev tools.
            string? warningOnlyHit = null;
            // containsGameTarget is fixed for the file, so the first marker found decides the
            // result. It is critical when a target is present. Otherwise it becomes the warning
            // text, and later markers leave that text unchanged.
            foreach (string marker in ConditionalCheatMarkers)
            {
                if (asciiText.Contains(marker, StringComparison.OrdinalIgnoreCase) ||
                    utf16Text.Contains(marker, StringComparison.OrdinalIgnoreCase))
                {
                    if (containsGameTarget)
                    {
                        return new BinaryScanResult($"Binary signature '{marker}' + FiveM target in {Path.GetFileName(exePath)}", null);
                    }
                    if (warningOnlyHit == null)
                    {
                        warningOnlyHit = $"Tool marker '{marker}' inside unsigned {Path.GetFileName(exePath)}";
                    }
                }
            }

            // 6) Heuristic trên file KHÔNG signed:
            //   a) Process Injector .exe độc lập:
            //      OpenProcess + WriteProcessMemory/NtWriteVirtualMemory + VirtualAllocEx/CreateRemoteThread.
            //   b) Kernel Driver Loader: NtLoadDriver / ZwLoadDriver.
            //   c) Bộ đóng gói PyInstaller/Python/AutoIt → cảnh báo bản chưa ký số.
            if (!isSigned)
            {
                // Called without a process name, so the name comes from the file name. A billing
                // client at its install path is exempt only from the injector trio. The
                // driver-load, archive and packer checks still apply to it.
                bool isTrustedCyberCafeBilling = IsTrustedCyberCafeClient(exePath);

                bool hasOpenProcess = asciiText.Contains("OpenProcess", StringComparison.Ordinal);
                bool hasWrite = asciiText.Contains("WriteProcessMemory", StringComparison.Ordinal) || asciiText.Contains("NtWriteVirtualMemory", StringComparison.Ordinal);
                bool hasInject = asciiText.Contains("VirtualAllocEx", StringComparison.Ordinal) || asciiText.Contains("CreateRemoteThread", StringComparison.Ordinal) || asciiText.Contains("NtCreateThreadEx", StringComparison.Ordinal) || asciiText.Contains("QueueUserAPC", StringComparison.Ordinal);

                // All three API groups must appear. A file with OpenProcess and WriteProcessMemory
                // but none of the inject names is not flagged here.
                if (!isTrustedCyberCafeBilling && hasOpenProcess && hasWrite && hasInject)
                {
                    return new BinaryScanResult($"Renamed process-injector binary detected ({Path.GetFileName(exePath)})", null);
                }

                bool hasKernelLoad = asciiText.Contains("NtLoadDriver", StringComparison.Ordinal) || asciiText.Contains("ZwLoadDriver", StringComparison.Ordinal);
                // Any unsigned binary that names either driver-load routine is critical, even
                // without a game target.
                if (hasKernelLoad)
                {
                    return new BinaryScanResult($"Kernel driver-loader binary detected ({Path.GetFileName(exePath)})", null);
                }

                // Quét archive PyInstaller nhúng bên trong: keyword cheat lẫn modifier FiveM (QChanger/Logo_mode_QChanger/FiveM.app).
                string? pyPeHit = InspectPyInstallerArchiveForFiveMOrCheats(data, Path.GetFileName(exePath));
                // Archive findings are critical. They are checked before the generic PyInstaller
                // warning, so a packed script with matching content is blocked rather than only
                // warned about.
                if (pyPeHit != null)
                {
                    return new BinaryScanResult(pyPeHit, null);
                }

                // Build PyInstaller/Python chưa ký số → cảnh báo.
                if ((asciiText.Contains("PyInstaller", StringComparison.OrdinalIgnoreCase) && asciiText.Contains("python3", StringComparison.OrdinalIgnoreCase)) ||
                    asciiText.Contains("_MEIPASS2", StringComparison.Ordinal))
                {
                    // A PyInstaller or Python build with no hits is only a warning.
                    return new BinaryScanResult(null, $"Packed PyInstaller/Python unsigned .exe ({Path.GetFileName(exePath)})");
                }
                // When HasPackerPeSection returns true, the AutoIt marker is not checked. When
                // only the AutoIt marker matches, packerSection stays null and no bracketed
                // section name is added.
                if (HasPackerPeSection(data, out string? packerSection) ||
                    asciiText.Contains("AU3!EA06", StringComparison.Ordinal)) // AutoIt compiled script
                {
                    return new BinaryScanResult(null, $"Packed/protected unsigned .exe ({Path.GetFileName(exePath)}{(packerSection != null ? " [" + packerSection + "]" : "")})");
                }

                // Lowest priority: this is reached only when every other unsigned check came up
                // empty.
                if (warningOnlyHit != null)
                {
                    return new BinaryScanResult(null, warningOnlyHit);
                }
            }
        }
        catch { }
        // Reached for signed files with no critical hit, for unsigned files with nothing found,
        // and after any exception.
        return new BinaryScanResult(null, null);
    }

    /// <summary>
    /// Phân tích cấu trúc archive PyInstaller: duyệt các TOC entry, quét keyword FiveM/cheat trong tên entry,
    /// và với entry kiểu 's' (script) / 'm' (module) thì giải nén zlib (nếu có) rồi quét nội dung.
    /// Trả về lý do cụ thể nếu phát hiện.
    /// </summary>
    private static string? InspectPyInstallerArchiveForFiveMOrCheats(byte[] data, string fileName)
    {
        // Used to work out where the package starts when the cookie sits close to the end of the
        // file.
        const int cookieLen = 88;
        // A TOC entry is read as fixed fields in its first 18 bytes, followed by its name. An
        // entry shorter than that is treated as malformed.
        const int tocEntryMinLen = 18;

        // Reads a big-endian 32-bit value. Callers cast it to int, so a value of 2^31 or more
        // turns negative and fails the range checks below.
        static uint ReadBE32(byte[] a, int o) => (uint)((a[o] << 24) | (a[o + 1] << 16) | (a[o + 2] << 8) | a[o + 3]);

        try
        {
            // PyInstaller Cookie magic: "MEI\x0c\x0b\x0a\x0b\x0e" — tìm lần xuất hiện cuối cùng.
            byte[] cookieSig = "MEI\x0c\x0b\x0a\x0b\x0e"u8.ToArray();
            // LastIndexOf takes the occurrence of the magic that lies nearest the end of the file.
            int cookieOffset = data.AsSpan().LastIndexOf(cookieSig);
            // The fields read next sit at cookie offsets 8, 12 and 16, so 24 bytes must remain
            // after the cookie start.
            if (cookieOffset < 0 || cookieOffset + 24 > data.Length)
            {
                return null;
            }

            // Các trường của Cookie: độ dài package, offset bảng TOC, độ dài bảng TOC.
            int packageLength = (int)ReadBE32(data, cookieOffset + 8);
            int tocOffset = (int)ReadBE32(data, cookieOffset + 12);
            int tocLength = (int)ReadBE32(data, cookieOffset + 16);
            // Rejects package or TOC lengths that are zero or negative (including values that
            // wrapped during the cast), packages longer than the file, and negative TOC offsets.
            if (packageLength <= 0 || packageLength > data.Length || tocOffset < 0 || tocLength <= 0)
            {
                return null;
            }

            // Cookie nằm sát cuối file → tính điểm bắt đầu package từ cookie; ngược lại tính từ cuối file.
            int packageStart = data.Length - cookieOffset <= 128 && cookieOffset + cookieLen >= packageLength
                ? cookieOffset + cookieLen - packageLength
                : data.Length - packageLength;
            // For example, take a 1,000,000-byte file with the cookie at 999,912 and packageLength
            // 500,000. The cookie is 88 bytes from the end, within 128, and 999,912 + 88 is at
            // least 500,000, so packageStart is 1,000,000 − 500,000 = 500,000. Otherwise the start
            // is data.Length − packageLength. The whole TOC must then lie inside the file.
            if (packageStart < 0 || packageStart + tocOffset + tocLength > data.Length)
            {
                return null;
            }

            // The TOC offset and every entry's data offset are relative to the start of the
            // package.
            int tableOffset = packageStart + tocOffset;
            int pkgTableEnd = tableOffset + tocLength;
            int decompressed = 0;

            int entry = tableOffset;
            // The walk stops when fewer than 18 bytes remain in the table. The entry >= 0 test
            // ends it if the offset overflows.
            while (entry >= 0 && (entry + tocEntryMinLen) <= pkgTableEnd)
            {
                int entryLen = (int)ReadBE32(data, entry);
                int dataOffset = (int)ReadBE32(data, entry + 4);
                int zLen = (int)ReadBE32(data, entry + 8);
                byte cmprs = data[entry + 16];
                byte type = data[entry + 17];
                // An entry length shorter than the fixed header, or one that runs past the table
                // end, ends the walk with no result for the remaining entries.
                if (entryLen < tocEntryMinLen || entry + entryLen > pkgTableEnd)
                {
                    break;
                }
                // The name runs from byte 18 to the end of the entry, and trailing NUL padding is
                // trimmed off.
                string entryName = Encoding.UTF8.GetString(data, entry + tocEntryMinLen, entryLen - tocEntryMinLen).TrimEnd('\0');
                // The cursor advances before the checks, so a decompression failure further down
                // still moves on to the next entry.
                entry += entryLen;

                // Entry names are checked before any content, so a matching name returns without
                // decompressing anything.
                foreach (string kw in SuspiciousKeywords)
                {
                    if (entryName.Contains(kw, StringComparison.OrdinalIgnoreCase))
                    {
                        return $"FiveM/Cheat PyInstaller asset '{kw}' inside {fileName} ({entryName})";
                    }
                }
                foreach (string mod in FiveMModifierKeywords)
                {
                    if (entryName.Contains(mod, StringComparison.OrdinalIgnoreCase))
                    {
                        return $"FiveM client modifier '{mod}' detected inside {fileName} ({entryName})";
                    }
                }

                // 's' = script, 'm' = module; giới hạn 16 entry giải nén cho mỗi file.
                if ((type == (byte)'s' || type == (byte)'m') && zLen > 0 && zLen < 256 * 1024 &&
                    packageStart + dataOffset >= 0 && packageStart + dataOffset + zLen <= data.Length && decompressed < 16)
                {
                    // Counts attempts, failed ones included, and stops after 16 per file. Each
                    // compressed blob must be under 256 KiB and lie inside the file.
                    decompressed++;
                    try
                    {
                        byte[] scriptData;
                        // A nonzero compression flag means zlib data. A zero flag means the bytes
                        // are copied as they are.
                        if (cmprs != 0)
                        {
                            using MemoryStream compressedStream = new MemoryStream(data, packageStart + dataOffset, zLen);
                            using System.IO.Compression.ZLibStream zlibStream = new System.IO.Compression.ZLibStream(compressedStream, System.IO.Compression.CompressionMode.Decompress);
                            using MemoryStream decompressedStream = new MemoryStream();
                            zlibStream.CopyTo(decompressedStream);
                            scriptData = decompressedStream.ToArray();
                        }
                        else
                        {
                            scriptData = new byte[zLen];
                            Buffer.BlockCopy(data, packageStart + dataOffset, scriptData, 0, zLen);
                        }
                        // Decoded as ASCII, so a keyword stored as plain bytes matches. It is
                        // checked against the same two keyword lists used for entry names.
                        string asciiContent = Encoding.ASCII.GetString(scriptData);

                        foreach (string kw in SuspiciousKeywords)
                        {
                            if (asciiContent.Contains(kw, StringComparison.OrdinalIgnoreCase))
                            {
                                return $"FiveM/Cheat keyword '{kw}' inside PyInstaller script '{entryName}' ({fileName})";
                            }
                        }
                        foreach (string mod in FiveMModifierKeywords)
                        {
                            if (asciiContent.Contains(mod, StringComparison.OrdinalIgnoreCase))
                            {
                                return $"FiveM modifier '{mod}' inside PyInstaller script '{entryName}' ({fileName})";
                            }
                        }
                    }
                    catch { }
                }
            }
        }
        catch { }
        // Reached when nothing matched, or when parsing failed outside the per-entry try. A
        // failure inside one entry is swallowed and the walk continues.
        return null;
    }

    /// <summary>
    /// Reads only PE header fields. e_lfanew at 0x3C locates the "PE" signature. NumberOfSections
    /// is at +6 and SizeOfOptionalHeader at +20 from it. The section table starts after the 24-byte
    /// signature and file header plus the optional header.
    /// </summary>
    private static bool HasPackerPeSection(byte[] data, out string? matchedSection)
    {
        matchedSection = null;
        try
        {
            // Files under 256 bytes, or without the "MZ" start, are not parsed at all.
            if (data.Length < 256 || data[0] != 0x4D || data[1] != 0x5A) return false; // MZ
            int e_lfanew = BitConverter.ToInt32(data, 0x3C);
            // Ensures the fields read at +6 and +20 from the PE signature lie inside the buffer.
            if (e_lfanew <= 0 || e_lfanew + 24 >= data.Length) return false;
            if (data[e_lfanew] != 0x50 || data[e_lfanew + 1] != 0x45) return false; // PE\0\0
            ushort numberOfSections = BitConverter.ToUInt16(data, e_lfanew + 6);
            ushort sizeOfOptionalHeader = BitConverter.ToUInt16(data, e_lfanew + 20);
            int sectionHeaderStart = e_lfanew + 24 + sizeOfOptionalHeader;
            // A count over 64 sections is treated as not worth parsing, and the file is treated as
            // not packed.
            if (numberOfSections > 64 || sectionHeaderStart < 0) return false;

            string[] packerSectionNames = { "UPX0", "UPX1", ".vmp0", ".vmp1", ".themida", ".enigma", ".MPRESS" };
            for (int i = 0; i < numberOfSections; i++)
            {
                // Each section header is 40 bytes and begins with an 8-byte name.
                int headerOffset = sectionHeaderStart + i * 40;
                // A truncated section table ends the loop with no match.
                if (headerOffset + 8 > data.Length) break;
                // Trailing NUL and space padding is trimmed, and the name is compared with the
                // list ignoring case. The first section that matches sets matchedSection and ends
                // the search.
                string name = Encoding.ASCII.GetString(data, headerOffset, 8).TrimEnd('\0', ' ');
                foreach (var packerName in packerSectionNames)
                {
                    if (name.Equals(packerName, StringComparison.OrdinalIgnoreCase))
                    {
                        matchedSection = name;
                        return true;
                    }
                }
            }
        }
        catch { }
        return false;
    }

    // ---- helpers ----

    private static bool IsInstalledInProgramFiles(string exePath)
    {
        // Both Program Files roots count. The scans use this only to pass files with no critical
        // hit and no packer warning.
        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string pfx86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        return CheatSignatures.PathStartsWithDirectory(exePath, pf) || CheatSignatures.PathStartsWithDirectory(exePath, pfx86);
    }

    /// <summary>
    /// computeSha forces a hash. A cached verdict with an empty Sha256 does not satisfy a request
    /// for a hash, and the whole verdict, signature check included, is recomputed and stored under
    /// the same key.
    /// </summary>
    private static CachedExeVerdict GetCachedExeVerdict(string exePath, bool computeSha = false)
    {
        try
        {
            var fi = new FileInfo(exePath);
            if (!fi.Exists)
            {
                // A missing file gets an all-clean "N/A" verdict that is not cached.
                return new CachedExeVerdict(false, null, null, null, "N/A");
            }

            string key = $"{exePath}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}";
            // For example, the critical tier caches a signed clean file with Sha256 "". A later
            // normal-tier call with computeSha true sees the empty hash, misses, and rebuilds the
            // entry with the hash filled in.
            if (_verdictCache.TryGetValue(key, out var cached) && (!computeSha || !string.IsNullOrEmpty(cached.Sha256)))
            {
                return cached;
            }

            // Validates the Authenticode signature and returns the signer's name through the out
            // parameter, which is then used by the trusted-vendor shortcut.
            bool isSigned = NativeMethods.HasValidAuthenticodeSignature(exePath, out string? signer);
            var scan = InspectBinaryDetails(exePath, isSigned, signer);

            // Hashing also runs when there is any hit or the file is unsigned, so every finding
            // built from a verdict already carries a hash.
            string sha = (computeSha || scan.CriticalHit != null || scan.PackerWarningHit != null || !isSigned)
                ? ComputeFullSha256Safe(exePath)
                : ""; // skip hashing signed clean files unless requested

            var verdict = new CachedExeVerdict(isSigned, signer, scan.CriticalHit, scan.PackerWarningHit, sha);
            // The whole cache is cleared once it holds more than 1500 entries, just before the new
            // verdict is stored.
            if (_verdictCache.Count > 1500) _verdictCache.Clear();
            _verdictCache[key] = verdict;
            return verdict;
        }
        catch
        {
            return new CachedExeVerdict(false, null, null, null, "N/A");
        }
    }

    /// <summary>
    /// Quét các tiến trình kịch bản thông dịch (Python, PowerShell, CMD, Node, ...) đang chạy script cheat/dumper,
    /// cùng các cửa sổ trình duyệt đang mở trang web cheat.
    /// </summary>
    public static (List<string> issues, List<UnknownExeFinding> findings) EvaluateScriptHostsAndWebCheats()
    {
        // Two independent passes fill the same lists: browser or app window titles first, then
        // interpreter and shell processes. The window map from the first pass also supplies titles
        // for the script hosts.
        var issues = new List<string>();
        var findings = new List<UnknownExeFinding>();
        // Only visible windows are mapped here.
        var windowMap = NativeMethods.GetAppWindowMapByPid(includeHiddenWindows: false);

        // 1) Monitor giao diện trang web / cửa sổ chứa phiên cheat đang mở trực tiếp trên trình duyệt.
        foreach (var pair in windowMap)
        {
            string title = pair.Value.Title ?? "";
            if (string.IsNullOrWhiteSpace(title)) continue;

            // Any title containing one of the web-cheat tokens, ignoring case, is a hit.
            bool tokenHit = WebCheatWindowTokens.Any(tok => title.Contains(tok, StringComparison.OrdinalIgnoreCase));
            // "web agent" alone is not enough; the title must also contain one of the four words
            // checked below. For example, "Web Agent - FiveM" is a hit, and "Web Agent - Settings"
            // is not.
            if (!tokenHit && title.Contains("web agent", StringComparison.OrdinalIgnoreCase))
            {
                // Chỉ vạch trúng Web-agent nếu tiêu đề có dấu hiệu hướng hack.
                if (title.Contains("azura", StringComparison.OrdinalIgnoreCase) || title.Contains("blades", StringComparison.OrdinalIgnoreCase) ||
                    title.Contains("fivem", StringComparison.OrdinalIgnoreCase) || title.Contains("fm ·", StringComparison.OrdinalIgnoreCase))
                {
                    tokenHit = true;
                }
            }

            if (tokenHit)
            {
                string? path = NativeMethods.GetProcessImagePath(pair.Key);
                // When the image path cannot be read, the name defaults to "Browser". That name is
                // not in the browser or IDE set, so such a window gets no bracketed prefix.
                string pName = !string.IsNullOrEmpty(path) ? Path.GetFileNameWithoutExtension(path) : "Browser";
                bool isBrowserOrIdeHost = BrowserAndIdeProcessNames.Contains(pName);
                bool hasStrongWebAgentTokens = title.Contains("web agent", StringComparison.OrdinalIgnoreCase) && (title.Contains("azura", StringComparison.OrdinalIgnoreCase) || title.Contains("blades", StringComparison.OrdinalIgnoreCase));
                // Browser or IDE windows get [REVIEW], except web-agent titles that carry the
                // stronger name tokens checked on the hasStrongWebAgentTokens line.
                string msg = (isBrowserOrIdeHost && !hasStrongWebAgentTokens ? "[REVIEW] " : "") + $"Cheat Web-Agent / UI detected: \"{title}\"";
                issues.Add(msg);
                findings.Add(new UnknownExeFinding
                {
                    Pid = pair.Key,
                    AllPids = new List<int> { pair.Key },
                    ProcessName = pName,
                    WindowTitle = title,
                    ExePath = path ?? pName,
                    SignatureStatus = "Active Cheat Window",
                    Sha256 = !string.IsNullOrEmpty(path) ? ComputeFullSha256Safe(path) : "N/A",
                    ProductInfo = msg
                });
            }
        }

        // 2) Monitor Hidden / Headless script loader (Python script, PowerShell/CMD launcher).
        foreach (var proc in Process.GetProcesses())
        {
            try
            {
                // The launcher's own process is never examined.
                if (proc.Id == Environment.ProcessId) continue;
                string pName = proc.ProcessName;

                // Only process names in the interpreter and shell set go on. The name is the
                // process name without ".exe".
                if (!ScriptOrShellHosts.Contains(pName))
                {
                    continue;
                }

                // PID-cache theo StartTime: tiến trình đã quét sạch thì bỏ qua ở các lần sau.
                long procStartTicks = 0;
                // StartTime can throw for processes this launcher cannot open. The ticks then stay
                // 0, which disables caching, so that process is rechecked on every call.
                try { procStartTicks = proc.StartTime.ToUniversalTime().Ticks; }
                catch { }
                // A cached clean PID is skipped only while its start time still matches, so a new
                // process that reuses the PID is scanned.
                if (procStartTicks != 0 && _cleanScriptPidCache.TryGetValue(proc.Id, out long cachedTicks) && cachedTicks == procStartTicks)
                {
                    continue;
                }

                string cmdLine = NativeMethods.GetProcessCommandLine(proc.Id);
                // A process whose command line cannot be read is skipped without caching, so it is
                // tried again on the next call.
                if (string.IsNullOrWhiteSpace(cmdLine)) continue;

                // Extract file path: scriptfolder\key.full.py, script.py, X.ps1...
                string? localScriptPath = ExtractLocalScriptPathFromCommandLine(cmdLine);

                // Bỏ qua lệnh admin/audit benign nhanh (select-string/findstr) NHƯNG chỉ khi không có .py/.ps1 cục bộ.
                if (string.IsNullOrEmpty(localScriptPath) && BenignAdminCommandIndicators.Any(ind => cmdLine.Contains(ind, StringComparison.OrdinalIgnoreCase)))
                {
                    // A benign command is cached as clean by start time. For example, "powershell
                    // Get-FileHash C:\x.exe" has no script path and contains "get-filehash", so it
                    // is cached and skipped. A command with a rooted, existing .ps1 never takes
                    // this shortcut, even if it also contains "git ".
                    if (procStartTicks != 0) _cleanScriptPidCache[proc.Id] = procStartTicks;
                    continue;
                }

                // Chỉ dùng token quá riêng (fast_exact/azurablades...) trong CommandLine — KHÔNG tin import chung chung.
                string? cmdHit = MatchCheatMarkersInText(cmdLine, isFileContent: false);

                // The script file is read only when the command line had no hit, and only when it
                // is 1 byte to 2 MiB. A read error leaves no hit.
                string? fileContentHit = null;
                if (cmdHit == null && !string.IsNullOrEmpty(localScriptPath) && File.Exists(localScriptPath))
                {
                    try
                    {
                        var fi = new FileInfo(localScriptPath);
                        if (fi.Length > 0 && fi.Length <= 2 * 1024 * 1024) // 2MB
                        {
                            string content = File.ReadAllText(localScriptPath);
                            fileContentHit = MatchCheatMarkersInText(content, isFileContent: true);
                        }
                    }
                    catch { }
                }

                if (cmdHit is not null || fileContentHit is not null)
                {
                    // A command-line hit takes precedence over a file-content hit.
                    string finalHit = cmdHit ?? fileContentHit!;
                    string path = NativeMethods.GetProcessImagePath(proc.Id) ?? pName;
                    windowMap.TryGetValue(proc.Id, out var winInfo);

                    // Any hit that came with a local script path counts as clear. For example,
                    // "azurabladesfm" on a bare command line contains "azura", so it is clear.
                    // "fast_exact" with no script file is not, so its message gets the bracketed
                    // prefix.
                    bool isClearFiveMOrDumperHit = finalHit.StartsWith("FiveM+", StringComparison.Ordinal) ||
                                                   finalHit.Contains("dumper", StringComparison.OrdinalIgnoreCase) ||
                                                   finalHit.Contains("azura", StringComparison.OrdinalIgnoreCase) ||
                                                   !string.IsNullOrEmpty(localScriptPath);

                    string prefix = (isClearFiveMOrDumperHit ? "" : "[REVIEW] ");
                    string msg = $"{prefix}Cheat/Dumper script active via {pName}.exe ({finalHit})";
                    issues.Add(msg);
                    findings.Add(new UnknownExeFinding
                    {
                        Pid = proc.Id,
                        AllPids = new List<int> { proc.Id },
                        ProcessName = pName,
                        WindowTitle = winInfo?.Title ?? cmdLine.Trim(),
                        ExePath = !string.IsNullOrEmpty(localScriptPath) ? localScriptPath : path,
                        SignatureStatus = "Script Host (" + pName + ")",
                        Sha256 = !string.IsNullOrEmpty(localScriptPath) ? ComputeFullSha256Safe(localScriptPath) : ComputeFullSha256Safe(path),
                        ProductInfo = "Cmd: " + cmdLine.Trim() + " | Match: " + finalHit
                    });
                }
                else
                {
                    // Đã quét sạch sẽ → cache lại StartTime để bỏ qua ở các tick sau
                    if (procStartTicks != 0)
                    {
                        // The clean-PID cache is emptied once it holds more than 500 entries,
                        // before the new PID is added. Flagged processes are never cached, so they
                        // are reported again on every call.
                        if (_cleanScriptPidCache.Count > 500) _cleanScriptPidCache.Clear();
                        _cleanScriptPidCache[proc.Id] = procStartTicks;
                    }
                }
            }
            catch
            {
                // Access denied
            }
            finally
            {
                // Each Process object is disposed however its iteration ends: skipped, flagged,
                // clean or failed.
                proc.Dispose();
            }
        }
        return (issues, findings);
    }

    private static string? MatchCheatMarkersInText(string text, bool isFileContent)
    {
        // Checks run in this order: the dumper token pair, then the keyword pool for this source,
        // then a target plus memory-API pair. The first match returns its label. For example, text
        // with "pymem" and "FiveM_GTAProcess" but no keyword gives "FiveM+pymem". "pymem" alone
        // gives null.
        if (string.IsNullOrWhiteSpace(text)) return null;

        // Token dumper FiveM
        if (text.Contains("X-CitizenFX-Token", StringComparison.OrdinalIgnoreCase))
        {
            if (text.Contains("getConfiguration", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("grants_token", StringComparison.OrdinalIgnoreCase))
            {
                return "FiveM+TokenDumper";
            }
        }

        // Command lines use the shorter strict list, so words such as "qchanger" or "eulen" match
        // only in script file content, never on a command line.
        string[] keywordPool = isFileContent ? ScriptCheatKeywords : CommandLineOnlyStrictTokens;
        foreach (var kw in keywordPool)
        {
            if (text.Contains(kw, StringComparison.OrdinalIgnoreCase))
            {
                return kw;
            }
        }

        if (ScriptFiveMTargets.Any(t => text.Contains(t, StringComparison.OrdinalIgnoreCase)))
        {
            foreach (var mem in ScriptMemoryApis)
            {
                if (text.Contains(mem, StringComparison.OrdinalIgnoreCase))
                {
                    return "FiveM+" + mem;
                }
            }
        }

        return null;
    }

    private static string? ExtractLocalScriptPathFromCommandLine(string cmdLine)
    {
        try
        {
            // Tìm path dạng: "C:\path\file.py" hoặc C:\path\file.py (cũng hỗ trợ C:/path/file.py)
            var matches = Regex.Matches(cmdLine, @"(?:""([^""]+\.(?:py|ps1|bat|cmd|js|mjs|vbs))""|([^\s""]+\.(?:py|ps1|bat|cmd|js|mjs|vbs)))", RegexOptions.IgnoreCase);
            // The quoted form fills group 1 and may contain spaces. The bare form fills group 2.
            // Only rooted paths to existing files are accepted, and the first one found wins. For
            // example, python "C:\My Tools\run.py" -v yields "C:\My Tools\run.py", while a bare
            // "run.py" is rejected because it is not rooted. A regex failure returns null.
            foreach (Match m in matches)
            {
                string candidate = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
                if (!string.IsNullOrWhiteSpace(candidate) && Path.IsPathRooted(candidate) && File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Runs the critical tier. The optional PID set is owned by the caller and kept across calls.
    /// It is rewritten only after a pass that produced no issues.
    /// </summary>
    public static (List<string> issues, List<UnknownExeFinding> findings) EvaluateInitialBlockingExes(bool includeHiddenWindows = true, HashSet<int>? verifiedSafePidsCache = null)
    {
        return ScanProcessesByTier(criticalTier: true, includeHiddenWindows, verifiedSafePidsCache);
    }

    /// <summary>
    /// The heartbeat's evidence: executables whose parent is a running FiveM client process
    /// ("FiveM" or "FiveM_*", not a launcher), judged like the process scan. Signed, ignored,
    /// internet-cafe and clean Program Files children pass unless they carry a critical hit.
    /// </summary>
    public static List<UnknownExeFinding> CollectRuntimeChildFindings(string hwid)
    {
        var findings = new List<UnknownExeFinding>();
        var snapshot = GetProcessSnapshot();
        // FiveMService.IsClient decides which snapshot entries count as running client processes.
        var fivemPids = snapshot
            .Where(e => FiveMService.IsClient(e.Pid, e.Name))
            .Select(e => e.Pid)
            .ToHashSet();
        // With no client running there are no children to judge, and the list comes back empty.
        if (fivemPids.Count == 0)
        {
            return findings;
        }

        var windowMap = NativeMethods.GetAppWindowMapByPid(includeHiddenWindows: true);
        foreach (var (pid, parentPid, procName) in snapshot)
        {
            // Only direct children of a client PID are considered, and this launcher itself is
            // excluded.
            if (pid == Environment.ProcessId || !fivemPids.Contains(parentPid))
            {
                continue;
            }
            try
            {
                // Windows reuses PIDs, so a process older than its listed parent was started by an
                // earlier process that held the same PID.
                using (var child = Process.GetProcessById(pid))
                using (var parent = Process.GetProcessById(parentPid))
                {
                    // If either process has exited or cannot be opened, the exception skips this
                    // child through the outer catch.
                    if (child.StartTime < parent.StartTime) continue;
                }

                string? exePath = NativeMethods.GetProcessImagePath(pid);
                // Children without a readable, existing image, and children on self or trusted
                // system paths, are skipped.
                if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath) || IsSelfOrTrustedSystemPath(exePath, procName))
                {
                    continue;
                }

                // A hash is always requested here, so each finding carries the file's SHA-256 or
                // "N/A".
                var verdict = GetCachedExeVerdict(exePath, computeSha: true);
                // A critical hit always reports. Otherwise the child passes if it is signed, has
                // an ignored name, is a billing client at its install path, or sits in Program
                // Files without a packer warning.
                if (verdict.CriticalHit == null &&
                    (verdict.IsSigned || IgnoredSafeProcessNames.Contains(procName) || IsTrustedCyberCafeClient(exePath, procName) ||
                     (verdict.PackerWarningHit == null && IsInstalledInProgramFiles(exePath))))
                {
                    continue;
                }

                windowMap.TryGetValue(pid, out var winInfo);
                findings.Add(new UnknownExeFinding
                {
                    Pid = pid,
                    AllPids = new List<int> { pid },
                    ProcessName = procName,
                    WindowTitle = !string.IsNullOrWhiteSpace(winInfo?.Title) ? winInfo.Title : "(Chạy ngầm / Không cửa sổ)",
                    ExePath = exePath,
                    SignatureStatus = verdict.IsSigned ? ("Signed (" + verdict.Signer + ")") : "Unsigned / Không chữ ký số",
                    Sha256 = verdict.Sha256,
                    ProductInfo = verdict.CriticalHit ?? verdict.PackerWarningHit
                        ?? $"Unsigned unknown child of FiveM: {Path.GetFileName(exePath)} ({GetPeMetadataSummary(exePath)})"
                });
            }
            catch
            {
                // Exited or access denied
            }
        }
        return findings;
    }

    /// <summary>
    /// Shared by both tiers. The critical tier reports only critical hits and can maintain the
    /// verified-PID cache. The normal tier reports warnings and unknown unsigned files that are
    /// packed, sit in risky folders or have windows, and skips critical hits. Findings are merged
    /// per executable path.
    /// </summary>
    private static (List<string> issues, List<UnknownExeFinding> findings) ScanProcessesByTier(
        bool criticalTier,
        bool includeHiddenWindows,
        HashSet<int>? verifiedSafePidsCache = null)
    {
        var issues = new List<string>();
        // One finding per executable path, compared ignoring case.
        var aggregatedFindings = new Dictionary<string, UnknownExeFinding>(StringComparer.OrdinalIgnoreCase);
        // The PID list for a path is shared with that path's finding, so PIDs added later still
        // appear in whichever finding is kept.
        var pathToPidsMap = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        var windowMap = NativeMethods.GetAppWindowMapByPid(includeHiddenWindows);

        // PIDs judged clean in this pass. They become the new cache only when the pass ends with
        // no issues.
        var newlyVerifiedPids = new List<int>();
        // Start ticks of every process seen in a caching pass, looked up again when the cache is
        // rebuilt.
        var passStartTicks = new Dictionary<int, long>();

        var allProcs = Process.GetProcesses();
        foreach (var proc in allProcs)
        {
            try
            {
                if (proc.Id == Environment.ProcessId)
                {
                    continue;
                }
                // PIDs verified in an earlier clean critical pass are skipped without any lookups
                // but the start time, which tells a reused PID from the process that was verified.
                long startTicks = 0;
                // Start ticks are read only in the critical tier with a cache. A failed read
                // leaves 0, which never matches, so that PID is checked in full.
                if (criticalTier && verifiedSafePidsCache is not null)
                {
                    try { startTicks = proc.StartTime.ToUniversalTime().Ticks; } catch { }
                    passStartTicks[proc.Id] = startTicks;
                }
                // For example, PID 1234 verified with ticks T is skipped while it still starts at
                // T. If the PID now belongs to a process with other ticks, it is scanned again.
                if (criticalTier && verifiedSafePidsCache is not null && verifiedSafePidsCache.Contains(proc.Id)
                    && startTicks != 0 && _verifiedPidStartTicks.TryGetValue(proc.Id, out long verifiedTicks) && verifiedTicks == startTicks)
                {
                    // Re-added so it stays in the cache if this pass ends clean.
                    newlyVerifiedPids.Add(proc.Id);
                    continue;
                }

                string procName = proc.ProcessName;

                string? exePath = NativeMethods.GetProcessImagePath(proc.Id);

                if (string.IsNullOrWhiteSpace(exePath)) {
                    // MainModule can throw for protected processes or ones of a different bitness.
                    // The error is swallowed, and the path stays empty.
                    try { exePath = proc.MainModule?.FileName; } catch { }
                }
                // A process without a readable, existing image is skipped and not marked verified,
                // so a later pass checks it again.
                if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
                {
                    continue;
                }

                if (IsSelfOrTrustedSystemPath(exePath, procName))
                {
                    // Self and trusted system paths count as verified without any file inspection.
                    newlyVerifiedPids.Add(proc.Id);
                    continue;
                }

                // The critical tier does not ask for a hash, which keeps hashing off signed clean
                // files. The normal tier always asks for one.
                var verdict = GetCachedExeVerdict(exePath, computeSha: !criticalTier);
                bool isSigned = verdict.IsSigned;
                string? signer = verdict.Signer;
                string? criticalHit = verdict.CriticalHit;
                string? packerWarning = verdict.PackerWarningHit;

                if (criticalHit == null)
                {
                    // Bỏ qua tiến trình có chữ ký số hợp lệ, nằm trong danh sách IgnoredSafeProcessNames,
                    // hoặc là phần mềm quán net cài đúng thư mục.
                    if (isSigned || IgnoredSafeProcessNames.Contains(procName) || IsTrustedCyberCafeClient(exePath, procName))
                    {
                        // Signed, ignored-name and billing-client processes pass only when they
                        // have no critical hit.
                        newlyVerifiedPids.Add(proc.Id);
                        continue;
                    }
                }

                windowMap.TryGetValue(proc.Id, out var winInfo);
                string? winTitle = winInfo?.Title;
                // Falls back to the process's main window title when the window map has no title
                // for it.
                if (string.IsNullOrWhiteSpace(winTitle) && !string.IsNullOrWhiteSpace(proc.MainWindowTitle))
                {
                    winTitle = proc.MainWindowTitle.Trim();
                }

                // Program Files + không có cảnh báo → safe.
                if (criticalHit == null && packerWarning == null && IsInstalledInProgramFiles(exePath))
                {
                    // Program Files binaries with neither a critical hit nor a warning are
                    // verified here, in both tiers.
                    newlyVerifiedPids.Add(proc.Id);
                    continue;
                }

                // Critical tier chỉ xử lý fingerprint âm tính cứng ngay lập tức.
                bool hasCriticalHit = criticalHit != null;

                if (criticalTier)
                {
                    // In the critical tier, anything without a critical hit counts as verified, so
                    // packer warnings never appear in this tier.
                    if (!hasCriticalHit)
                    {
                        newlyVerifiedPids.Add(proc.Id);
                        continue;
                    }
                }
                else
                {
                    // The normal tier leaves critical hits to the critical tier and does not
                    // report them again.
                    if (hasCriticalHit) continue; // critical tier already handled

                    // Tier thường: chỉ báo khi có Packer, file nằm ở Temp/Downloads/Desktop/ổ rời (không phải installer), hoặc có cửa sổ.
                    bool isInRiskyFolder = IsTempDownloadsDesktopOrRemovable(exePath) && !IsBenignTempInstaller(exePath, procName);
                    // Any window-map entry counts as a signal, including hidden windows when they
                    // were requested, and so does any title.
                    bool hasWindowSignal = winInfo != null || !string.IsNullOrWhiteSpace(winTitle);
                    // For example, an unsigned unknown exe in C:\Tools with no window and no
                    // warning is skipped. The same file in Downloads is reported. A "setup.exe" in
                    // Temp is not risky, but it is still reported if it has a window.
                    if (packerWarning == null && !isInRiskyFolder && !hasWindowSignal)
                    {
                        continue;
                    }
                }

                // Hidden means the window map lists the window but marks it not visible.
                bool isHiddenWindow = winInfo != null && !winInfo.IsVisible;

                string finding;
                if (!hasCriticalHit)
                {
                    // A packer warning takes precedence. Otherwise the text says either "hidden
                    // window" or gives a metadata summary.
                    finding = packerWarning ?? (isHiddenWindow ? "Unsigned unknown .exe with hidden window: " + Path.GetFileName(exePath) : "Unsigned unknown .exe (" + GetPeMetadataSummary(exePath) + ")");
                }
                else
                {
                    finding = criticalHit ?? $"Suspicious window title detected: \"{winTitle}\" ({Path.GetFileName(exePath)})";
                }

                // Issues are de-duplicated ignoring case, so one text seen for several PIDs of the
                // same exe is added once.
                if (!issues.Contains(finding, StringComparer.OrdinalIgnoreCase))
                {
                    issues.Add(finding);
                }

                string winTitleDisplay = !string.IsNullOrWhiteSpace(winTitle)
                    ? (isHiddenWindow ? "[ẨN / HIDDEN] " + winTitle : winTitle)
                    : (isHiddenWindow ? "[ẨN / HIDDEN] (Không tiêu đề)" : "(Chạy ngầm / Không cửa sổ)");

                if (!pathToPidsMap.TryGetValue(exePath, out var allPids))
                {
                    allPids = new List<int>();
                    pathToPidsMap[exePath] = allPids;
                }
                // Every PID reported for this path is collected, even when the finding built below
                // is discarded in favour of an earlier one.
                allPids.Add(proc.Id);

                var findingItem = new UnknownExeFinding
                {
                    Pid = proc.Id,
                    AllPids = allPids,
                    ProcessName = procName,
                    WindowTitle = winTitleDisplay,
                    ExePath = exePath,
                    SignatureStatus = isSigned ? ("Signed (" + signer + ")") : "Unsigned / Không chữ ký số",
                    Sha256 = string.IsNullOrEmpty(verdict.Sha256) ? ComputeFullSha256Safe(exePath) : verdict.Sha256,
                    ProductInfo = finding
                };

                // The first finding for a path is kept unless its display title marks it
                // windowless or hidden and the current process has a visible titled window. In
                // that case the visible one replaces it.
                if (!aggregatedFindings.TryGetValue(exePath, out var existing))
                {
                    aggregatedFindings[exePath] = findingItem;
                }
                else
                {
                    bool isExistingHidden = existing.WindowTitle.StartsWith("(") || existing.WindowTitle.StartsWith("[ẨN");
                    bool isCurrentVisible = !string.IsNullOrWhiteSpace(winTitle) && !isHiddenWindow;
                    if (isExistingHidden && isCurrentVisible)
                    {
                        aggregatedFindings[exePath] = findingItem;
                    }
                }
            }
            catch
            {
                // Access denied or race condition
            }
            finally
            {
                proc.Dispose();
            }
        }

        // In the critical tier with a cache, both caches are replaced only when the pass raised no
        // issue. After any issue, the previous cache is left as it was. Every PID added to
        // newlyVerifiedPids had its ticks stored in passStartTicks earlier in this mode.
        if (criticalTier && verifiedSafePidsCache is not null && issues.Count == 0)
        {
            verifiedSafePidsCache.Clear();
            _verifiedPidStartTicks.Clear();
            foreach (int pid in newlyVerifiedPids)
            {
                verifiedSafePidsCache.Add(pid);
                _verifiedPidStartTicks[pid] = passStartTicks[pid];
            }
        }

        return (issues, aggregatedFindings.Values.ToList());
    }

    public List<UnknownExeFinding> ScanForUnknownVisibleExes()
    {
        // Runs the normal tier with hidden windows included, then drops findings whose
        // path-and-hash key was already accepted, and returns at most five new ones.
        var (_, allFindings) = ScanProcessesByTier(criticalTier: false, includeHiddenWindows: true);
        var newFindings = new List<UnknownExeFinding>();
        foreach (var finding in allFindings)
        {
            // The key shape must match the one stored in PollAndReportAsync, or accepted findings
            // would come back.
            string key = (finding.ExePath + "|" + finding.Sha256).ToLowerInvariant();
            if (!_reportedKeys.Contains(key))
            {
                newFindings.Add(finding);
                if (newFindings.Count >= 5) break;
            }
        }
        return newFindings;
    }

    public void ResetReportedHistory() => _reportedKeys.Clear();

    public async Task PollAndReportAsync(ServerApiClient api, string hwid, CancellationToken ct)
    {
        // A zero timeout makes an overlapping call return at once instead of waiting its turn.
        if (!await _gate.WaitAsync(0, ct))
        {
            return;
        }
        try
        {
            // Throttles on the time of the last attempt. After an attempt at t=0, a poll at t=4 s
            // returns without scanning, and a poll at t=7 s scans.
            if ((DateTime.UtcNow - _lastReportUtc).TotalSeconds < 6)
            {
                return;
            }

            // The scan runs on the thread pool. The token only stops it from starting.
            var findings = await Task.Run(ScanForUnknownVisibleExes, ct);
            if (findings.Count == 0)
            {
                return;
            }

            // Gathers every PID of every finding, using Pid when AllPids is empty, and drops
            // non-positive values and duplicates.
            List<int> allPids = findings
                .SelectMany(f => f.AllPids.Count > 0 ? f.AllPids : new List<int> { f.Pid })
                .Where(p => p > 0)
                .Distinct()
                .ToList();

            // Brings the flagged processes' windows forward and returns their handles, which must
            // be released afterwards.
            List<IntPtr> revealedHwnds = allPids.Count > 0 ? NativeMethods.RevealProcessWindowsToScreen(allPids) : new List<IntPtr>();
            string? evidence;
            string fullScreenShot;
            // The revealed windows are released however the capture ends, cancelled or failed.
            try
            {
                if (revealedHwnds.Count > 0)
                {
                    // Gives the raised windows 200 ms before the capture. This runs only when some
                    // window was actually raised.
                    await Task.Delay(200, ct);
                }

                // Captures the flagged processes' windows at a larger size and quality, separately
                // from the smaller full-screen shot taken next.
                evidence = allPids.Count > 0 ? ScreenshotService.CaptureProcessWindowsBase64(allPids, maxDimension: 1600, jpegQuality: 78L) : null;
                fullScreenShot = ScreenshotService.CaptureCompressedBase64(maxDimension: 1280, jpegQuality: 68L);
            }
            finally
            {
                if (revealedHwnds.Count > 0)
                {
                    // Runs whether the capture succeeded, failed or was cancelled, so raised
                    // windows never stay on top.
                    NativeMethods.ReleaseTopMostWindows(revealedHwnds);
                }
            }

            // Sends the findings and both images. The time is updated even when the server rejects
            // the report, so a retry waits six seconds.
            bool ok = await api.ReportSuspiciousExeAsync(hwid, findings, fullScreenShot, ct, evidence);
            _lastReportUtc = DateTime.UtcNow;
            if (ok)
            {
                // Keys are stored only for accepted reports, so a rejected batch is offered again
                // on a later poll.
                foreach (var item in findings)
                {
                    _reportedKeys.Add((item.ExePath + "|" + item.Sha256).ToLowerInvariant());
                }
            }
        }
        finally
        {
            // Released in finally, so throttled returns, empty scans and exceptions all free the
            // gate.
            _gate.Release();
        }
    }

    public static bool IsBenignTempInstaller(string exePath, string procName)
    {
        // Any of these substrings in the process name, or an "\is-" segment in the path, marks an
        // installer. For example, "MyGameSetup" matches. It is used only to exempt files from the
        // risky-folder rule.
        return procName.Contains("setup", StringComparison.OrdinalIgnoreCase) ||
               procName.Contains("install", StringComparison.OrdinalIgnoreCase) ||
               procName.Contains("unins", StringComparison.OrdinalIgnoreCase) ||
               procName.Contains("update", StringComparison.OrdinalIgnoreCase) ||
               exePath.Contains(@"\is-", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsRemovableDrive(string path)
    {
        try
        {
            // Only the drive type of the path's root is tested. Errors and rootless paths count as
            // not removable.
            string? root = Path.GetPathRoot(path);
            if (!string.IsNullOrEmpty(root))
            {
                var di = new DriveInfo(root);
                if (di.DriveType == DriveType.Removable)
                {
                    return true;
                }
            }
        }
        catch { }
        return false;
    }

    public static bool IsTempDownloadsDesktopOrRemovable(string path)
    {
        // The backslashes on both sides require whole folder names. For example,
        // "C:\Users\a\Downloads\x.exe" contains "\Downloads\", while a folder named "MyDownloads"
        // does not match.
        return path.Contains(@"\Temp\", StringComparison.OrdinalIgnoreCase) ||
               path.Contains(@"\Downloads\", StringComparison.OrdinalIgnoreCase) ||
               path.Contains(@"\Desktop\", StringComparison.OrdinalIgnoreCase) ||
               IsRemovableDrive(path);
    }

    private static string GetPeMetadataSummary(string exePath)
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(exePath);
            // Product, company and description are trimmed, blanks are dropped and exact
            // duplicates removed, then the rest are joined with " · ". With nothing left, or on
            // error, the fixed fallback text is returned.
            var distinctParts = new[] { info.ProductName, info.CompanyName, info.FileDescription }
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => s!.Trim())
                .Distinct();
            string joined = string.Join(" · ", distinctParts);
            return string.IsNullOrWhiteSpace(joined) ? "Không có thông tin nhà phát hành" : joined;
        }
        catch
        {
            return "Không có thông tin nhà phát hành";
        }
    }

    private static string ComputeFullSha256Safe(string filePath)
    {
        try
        {
            var fi = new FileInfo(filePath);
            // Files over 80 MiB are not hashed. Oversized and unreadable files both return "N/A",
            // otherwise the result is lowercase hex.
            if (fi.Length > 80L * 1024 * 1024)
            {
                return "N/A";
            }
            using var stream = File.OpenRead(filePath);
            return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }
        catch
        {
            return "N/A";
        }
    }

    /// <summary>
    /// One Toolhelp snapshot of every process: its id, its parent's id and its image name without
    /// ".exe". Empty when the snapshot cannot be taken.
    /// </summary>
    private static List<(int Pid, int ParentPid, string Name)> GetProcessSnapshot()
    {
        var list = new List<(int Pid, int ParentPid, string Name)>();
        IntPtr snap = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
        // A failed snapshot can come back as either zero or the invalid handle value (−1). Both
        // are treated as failure and give an empty list.
        if (snap == IntPtr.Zero || snap == new IntPtr(-1))
        {
            return list;
        }
        try
        {
            // dwSize must be set before the first call. Marshal.SizeOf gives the correct size for
            // the process's bitness.
            var entry = new PROCESSENTRY32W { dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32W>() };
            for (bool ok = Process32FirstW(snap, ref entry); ok; ok = Process32NextW(snap, ref entry))
            {
                // Names lose ".exe" so they compare with FiveMService.IsClient and with
                // ProcessName the way the other scans do.
                list.Add(((int)entry.th32ProcessID, (int)entry.th32ParentProcessID, Path.GetFileNameWithoutExtension(entry.szExeFile)));
            }
        }
        finally
        {
            // The snapshot handle is closed even if reading the entries throws.
            NativeMethods.CloseHandle(snap);
        }
        return list;
    }

    /// <summary>
    /// The CreateToolhelp32Snapshot flag that includes processes only.
    /// </summary>
    private const uint TH32CS_SNAPPROCESS = 0x00000002;

    /// <summary>
    /// Mirrors the Win32 PROCESSENTRY32W layout. th32DefaultHeapID is pointer-sized, so the struct
    /// size differs between 32- and 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PROCESSENTRY32W
    {
        public uint dwSize;
        public uint cntUsage;
        public uint th32ProcessID;
        public IntPtr th32DefaultHeapID;
        public uint th32ModuleID;
        public uint cntThreads;
        public uint th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        /// <summary>
        /// A fixed 260-char buffer, the Windows MAX_PATH, holding the image file name.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szExeFile;
    }

    /// <summary>
    /// The returned handle is owned by GetProcessSnapshot, which closes it in its finally block.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID);

    /// <summary>
    /// Fills the first entry. A false result means there are no entries, and the loop ends at once.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool Process32FirstW(IntPtr hSnapshot, ref PROCESSENTRY32W lppe);

    /// <summary>
    /// Advances to the next entry. False ends the loop in GetProcessSnapshot.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool Process32NextW(IntPtr hSnapshot, ref PROCESSENTRY32W lppe);
}
