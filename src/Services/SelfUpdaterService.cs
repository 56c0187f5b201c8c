/*
 * Keeps the running launcher executable in step with a SHA-256 hash published by the server's
 * /health endpoint. CheckUpdateAvailabilityAsync only compares the local hash with the published
 * one. DownloadAndApplyUpdateDetailedAsync downloads the new binary, checks its size and hash,
 * writes it and a batch script to a per-user update folder, and starts the script so it can
 * replace the exe after this process exits. A static lock and task field make concurrent apply
 * requests share one run, and failures come back as result records rather than exceptions.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FiveMLauncherAC.Services;

public static class SelfUpdaterService
{
    /// <summary>
    /// Guards _activeUpdateTask so the check-and-start in DownloadAndApplyUpdateDetailedAsync
    /// happens as one step.
    /// </summary>
    private static readonly object _updateLock = new();
    /// <summary>
    /// The apply run in flight, or the last one; it is replaced only once it has completed.
    /// </summary>
    private static Task<UpdateApplyResult>? _activeUpdateTask;

    public sealed record HealthUpdateInfo(
        bool AutoUpdateEnabled,
        string LatestClientHash,
        string ClientUpdateUrl);

    /// <summary>
    /// Returns null on a non-success status, a parse failure, a wrong JSON kind, a network error or
    /// cancellation, because the catch swallows every exception; callers treat null as an
    /// unreachable server.
    /// </summary>
    public static async Task<HealthUpdateInfo?> FetchHealthUpdateInfoAsync(
        HttpClient http, string apiBaseUrl, CancellationToken ct)
    {
        try
        {
            // TrimEnd stops a trailing slash in the base URL from producing "//health".
            var healthUrl = apiBaseUrl.TrimEnd('/') + "/health";
            using var resp = await http.GetAsync(healthUrl, ct);
            if (!resp.IsSuccessStatusCode) return null;

            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // A missing autoUpdateEnabled property counts as enabled; a non-boolean value throws
            // and makes the whole call return null.
            var autoEnabled = true;
            if (root.TryGetProperty("autoUpdateEnabled", out var auto))
                autoEnabled = auto.GetBoolean();

            var latestHash = "";
            if (root.TryGetProperty("latestClientHash", out var hashEl))
                latestHash = (hashEl.GetString() ?? "").Trim().ToLowerInvariant();

            var updateUrl = "";
            if (root.TryGetProperty("clientUpdateUrl", out var urlEl))
                updateUrl = (urlEl.GetString() ?? "").Trim();

            return new HealthUpdateInfo(autoEnabled, latestHash, updateUrl);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns "" unless the path names an existing .exe file and the hash found is 64 characters,
    /// the hex length of a SHA-256 digest.
    /// </summary>
    private static string ResolveSelfHash(string targetExe)
    {
        if (string.IsNullOrWhiteSpace(targetExe) || !targetExe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            || !File.Exists(targetExe))
            return "";

        // The SelvoNexBridge value is tried first; the file is hashed directly only when that
        // value is blank or "unknown".
        var hash = SelvoNexBridge.GetSelfBinarySha256();
        if (string.IsNullOrWhiteSpace(hash) || hash == "unknown")
            hash = Engine.Checks.CheatSignatures.ComputeFileSha256Safe(targetExe);

        if (hash.Length != 64) return "";
        return hash.ToLowerInvariant();
    }

    /// <summary>
    /// The running launcher's own SHA-256 hex, or "" when it cannot be read.
    /// </summary>
    public static string GetLocalHash() => ResolveSelfHash(Environment.ProcessPath ?? "");

    private static bool IsAllowedUpdateUrl(string url, string apiBaseUrl)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;

        var host = uri.Host.ToLowerInvariant();
        var isLocalhost = host == "localhost" || host == "127.0.0.1";

        // Require HTTPS for remote hosts
        if (!isLocalhost && uri.Scheme != Uri.UriSchemeHttps)
            return false;

        // Localhost allows http or https
        if (isLocalhost && uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            return false;

        // The suffix includes the leading dot, so a host such as "xlauncher.example" does not
        // match.
        if (host == "launcher.example" || host.EndsWith(".launcher.example", StringComparison.Ordinal))
            return true;

        return Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out var api)
            && host.Equals(api.Host, StringComparison.OrdinalIgnoreCase);
    }

    public sealed record UpdateAvailabilityResult(
        bool HasUpdate,
        string CurrentHash,
        string LatestHash,
        string UpdateUrl,
        string Error);

    /// <summary>
    /// Downloads nothing; HasUpdate is false whenever auto-update is off or the published hash is
    /// not 64 characters, and Error stays empty in those cases so they do not read as failures.
    /// </summary>
    public static async Task<UpdateAvailabilityResult> CheckUpdateAvailabilityAsync(string apiBaseUrl, CancellationToken ct)
    {
        var targetExe = Environment.ProcessPath;
        var currentHash = ResolveSelfHash(targetExe);

        // An unreadable local hash ends the check before any network call.
        if (string.IsNullOrWhiteSpace(currentHash))
            return new UpdateAvailabilityResult(false, "", "", "", "Không xác định được file Launcher hiện tại.");

        try
        {
            // A fresh HttpClient with a 15-second timeout serves each check and is disposed at the
            // end.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var info = await FetchHealthUpdateInfoAsync(http, apiBaseUrl, ct);
            if (info == null)
                return new UpdateAvailabilityResult(false, currentHash, "", "", "Không kết nối được server để kiểm tra cập nhật.");

            if (!info.AutoUpdateEnabled || info.LatestClientHash.Length != 64)
                return new UpdateAvailabilityResult(false, currentHash, info.LatestClientHash, info.ClientUpdateUrl, "");

            var hasUpdate = !string.Equals(info.LatestClientHash, currentHash, StringComparison.OrdinalIgnoreCase);
            return new UpdateAvailabilityResult(hasUpdate, currentHash, info.LatestClientHash, info.ClientUpdateUrl, "");
        }
        catch
        {
            return new UpdateAvailabilityResult(false, currentHash, "", "", "Lỗi kết nối khi kiểm tra cập nhật.");
        }
    }

    /// <summary>
    /// Keeps only the success flag of the detailed result.
    /// </summary>
    public static async Task<bool> CheckAndApplyUpdateAsync(string apiBaseUrl, CancellationToken ct, Action<string>? onStatus = null)
    {
        var result = await DownloadAndApplyUpdateDetailedAsync(apiBaseUrl, ct, onStatus);
        return result.Success;
    }

    /// <summary>
    /// While a run is in progress its task is returned as is, and this call's arguments, token and
    /// status callback are ignored.
    /// </summary>
    public static Task<UpdateApplyResult> DownloadAndApplyUpdateDetailedAsync(
        string apiBaseUrl, CancellationToken ct, Action<string>? onStatus = null)
    {
        lock (_updateLock)
        {
            if (_activeUpdateTask != null && !_activeUpdateTask.IsCompleted)
                return _activeUpdateTask;

            _activeUpdateTask = RunUpdateCheckInternalAsync(apiBaseUrl, ct, onStatus);
            return _activeUpdateTask;
        }
    }

    /// <summary>
    /// The script waits for this process id, so the exe is only replaced once this process has
    /// ended.
    /// </summary>
    private static async Task<UpdateApplyResult> RunUpdateCheckInternalAsync(
        string apiBaseUrl, CancellationToken ct, Action<string>? onStatus = null)
    {
        try
        {
            var targetExe = Environment.ProcessPath;
            var currentHash = ResolveSelfHash(targetExe);
            if (string.IsNullOrWhiteSpace(targetExe) || string.IsNullOrWhiteSpace(currentHash))
                return new UpdateApplyResult(false, "Không đọc được file thực thi hiện tại.", false, "");

            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };
            var info = await FetchHealthUpdateInfoAsync(http, apiBaseUrl, ct);
            if (info == null)
                return new UpdateApplyResult(false, "Không kết nối được tới máy chủ kiểm tra cập nhật (/health).", false, "");

            if (!info.AutoUpdateEnabled)
                return new UpdateApplyResult(false, "Máy chủ hiện đang tắt tự động cập nhật.", false, "");

            // An empty error message here means there is nothing to install (an unusable published
            // hash or an already current exe), not a failure.
            if (info.LatestClientHash.Length != 64 || string.Equals(info.LatestClientHash, currentHash,
                    StringComparison.OrdinalIgnoreCase))
                return new UpdateApplyResult(false, "", false, info.ClientUpdateUrl);

            // The URL is checked only once an update is known to exist, and before anything is
            // downloaded.
            if (!IsAllowedUpdateUrl(info.ClientUpdateUrl, apiBaseUrl))
                return new UpdateApplyResult(false, $"Đường dẫn cập nhật không hợp lệ: {info.ClientUpdateUrl}", false, info.ClientUpdateUrl);

            var downloadUrl = info.ClientUpdateUrl;
            // Appends "v=" and the first 12 hash characters, joined with "&" if a query exists;
            // ".../a.exe?x=1" becomes ".../a.exe?x=1&v=" plus 12 hex characters, so each new hash
            // gives a distinct URL.
            var cacheBust = downloadUrl.Contains('?', StringComparison.Ordinal) ? "&" : "?";
            var urlWithCacheBust = $"{downloadUrl}{cacheBust}v={info.LatestClientHash[..12]}";

            onStatus?.Invoke("Đang tải bản cập nhật Launcher...");

            var updateDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DalleZoLauncher", "update");
            Directory.CreateDirectory(updateDir);

            // The process id in both names keeps runs from different launcher processes from
            // sharing files.
            var tempExe = Path.Combine(updateDir, $"BelroTor_update_{Environment.ProcessId}.exe");
            var tempBat = Path.Combine(updateDir, $"BelroTor_apply_{Environment.ProcessId}.cmd");

            byte[] newBytes;
            try
            {
                newBytes = await http.GetByteArrayAsync(urlWithCacheBust, ct);
                // Payloads under 200,000 bytes are rejected before hashing.
                if (newBytes.Length < 200_000)
                    return new UpdateApplyResult(false, "File tải về không hợp lệ (quá nhỏ).", false, downloadUrl);

                // The bytes must hash to the published value; a mismatch sets HashMismatch true so
                // callers can tell it from other failures, and nothing is written to disk.
                var downloadedHash = Convert.ToHexString(SHA256.HashData(newBytes)).ToLowerInvariant();
                if (!string.Equals(downloadedHash, info.LatestClientHash, StringComparison.OrdinalIgnoreCase))
                {
                    var msg = $"File trên web ({downloadedHash[..8]}...) chưa khớp bản server yêu cầu ({info.LatestClientHash[..8]}...).\n\n" +
                              "Admin cần đồng bộ file BelroTor.exe mới lên thư mục web /downloads/ hoặc bạn thử tải lại trên web /fix.";
                    return new UpdateApplyResult(false, msg, true, downloadUrl);
                }

                await File.WriteAllBytesAsync(tempExe, newBytes, ct);
            }
            catch (Exception ex)
            {
                // Removes a partly written temp exe; cleanup errors are ignored so the download
                // error is what gets returned.
                try { if (File.Exists(tempExe)) File.Delete(tempExe); } catch { /* best-effort */ }
                return new UpdateApplyResult(false, $"Tải bản cập nhật thất bại: {ex.Message}", false, downloadUrl);
            }

            onStatus?.Invoke("Đang cài đặt bản mới và khởi động lại...");

            // The id is baked into the script text because the script runs as a separate process.
            var currentPid = Environment.ProcessId;
            // The script waits until this PID is gone and retries the copy every second while the
            // target is locked, 30 times at most, so a copy that can never succeed still ends. It
            // then relaunches the exe (the old one if the copy failed) and deletes itself via %~f0.
            var script =
                "@echo off\r\n" +
                "chcp 65001 >nul\r\n" +
                ":waitproc\r\n" +
                $"tasklist /FI \"PID eq {currentPid}\" 2>NUL | find \"{currentPid}\" >NUL\r\n" +
                "if not errorlevel 1 (\r\n" +
                "  timeout /t 1 /nobreak >nul\r\n" +
                "  goto waitproc\r\n" +
                ")\r\n" +
                "set tries=0\r\n" +
                ":retrycopy\r\n" +
                "if %tries% geq 30 goto relaunch\r\n" +
                $"copy /y \"{tempExe}\" \"{targetExe}\" >nul 2>&1\r\n" +
                "if errorlevel 1 (\r\n" +
                "  set /a tries+=1\r\n" +
                "  timeout /t 1 /nobreak >nul\r\n" +
                "  goto retrycopy\r\n" +
                ")\r\n" +
                ":relaunch\r\n" +
                $"del /f /q \"{tempExe}\" >nul 2>&1\r\n" +
                $"start \"\" \"{targetExe}\"\r\n" +
                "del \"%~f0\" >nul 2>&1\r\n";

            // UTF-8 without a byte order mark keeps cmd.exe from reading a BOM as part of the
            // first command; the script's chcp 65001 switches the console to UTF-8 to match.
            await File.WriteAllTextAsync(tempBat, script, new UTF8Encoding(false), ct);

            // Called before the helper process starts, so it has run before any relaunch.
            App.ReleaseSingleInstanceForRestart();
            // The returned process is not kept or awaited, so this method finishes while the
            // script waits.
            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c \"{tempBat}\"",
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                UseShellExecute = false
            });

            // Success means the replacement has been staged and scheduled, not that the exe is
            // already replaced.
            return new UpdateApplyResult(true, "", false, downloadUrl);
        }
        catch (Exception ex)
        {
            // Any other exception, such as failing to create the update folder or start cmd.exe,
            // becomes a failed result with an empty DownloadUrl.
            return new UpdateApplyResult(false, $"Lỗi cập nhật: {ex.Message}", false, "");
        }
    }

    /// <summary>
    /// HashMismatch is true only when the downloaded bytes hash differently from the published
    /// value; DownloadUrl is the published URL without the cache-busting suffix, or empty when the
    /// failure came before the health data.
    /// </summary>
    public sealed record UpdateApplyResult(
        bool Success,
        string ErrorMessage,
        bool HashMismatch,
        string DownloadUrl);
}
