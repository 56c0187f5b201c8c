using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FiveMLauncherAC.Engine.Checks;
using FiveMLauncherAC.Models;
using FiveMLauncherAC.Services;

namespace FiveMLauncherAC.Engine;

/// <summary>
/// Runs the pre-launch checks for the window: one card per check, the full PC scan, the per-second
/// blocking-exe pass and the 30-second in-game injection pass.
/// </summary>
public sealed class ScanRunner
{
    /// <summary>
    /// Card icon (24×24 path geometry) and Vietnamese / English name and description per check key.
    /// </summary>
    private static readonly Dictionary<string, (string Icon, string ViName, string ViDesc, string EnName, string EnDesc)> Texts = new()
    {
        ["running_cheats"] = ("M3,4 L21,4 L21,16 L3,16 Z M8,20 L16,20 M12,16 L12,20",
            "Phần mềm hack đang chạy", "Quét tiến trình hack, injector & exe lạ",
            "Running cheats", "Cheats, injectors & unknown executables"),
        ["cheat_sites"] = ("M12,2 A10,10 0 1 0 12,22 A10,10 0 1 0 12,2 Z M2,12 L22,12 M12,2 C8,6 8,18 12,22 M12,2 C16,6 16,18 12,22",
            "Trang web bán hack", "Cửa sổ trình duyệt đang mở trang hack",
            "Cheat shop sites", "Browser windows on cheat shop pages"),
        ["cheat_objects"] = ("M10,14 L14,10 M8,11 L5,14 A3.5,3.5 0 0 0 10,19 L13,16 M16,13 L19,10 A3.5,3.5 0 0 0 14,5 L11,8",
            "Đối tượng hack", "Named pipe & kênh IPC của tool hack",
            "Cheat objects", "Named pipes & IPC channels of cheat tools"),
        ["drivers_dma"] = ("M6,6 L18,6 L18,18 L6,18 Z M9,2 L9,6 M15,2 L15,6 M9,18 L9,22 M15,18 L15,22 M2,9 L6,9 M2,15 L6,15 M18,9 L22,9 M18,15 L22,15",
            "Driver / DMA", "Driver lỗ hổng (BYOVD) & thiết bị DMA",
            "Drivers / DMA", "Vulnerable (BYOVD) drivers & DMA hardware"),
        ["dse_vm"] = ("M12,2 L20,5 L20,11 C20,16 16.5,20 12,22 C7.5,20 4,16 4,11 L4,5 Z M9,12 L11,14 L15,10",
            "DSE / Máy ảo", "Chữ ký driver, Test Signing & máy ảo",
            "DSE / VM", "Driver signing, test signing & virtual machines"),
        ["hwid_spoofing"] = ("M3,5 L21,5 L21,19 L3,19 Z M9,10 A2,2 0 1 0 5,10 A2,2 0 1 0 9,10 Z M12,9 L18,9 M12,13 L18,13 M5,15 L10,15",
            "Giả mạo HWID", "MachineGuid, bo mạch & dịch vụ spoofer",
            "HWID spoofing", "MachineGuid, baseboard & spoofer services"),
        ["registry"] = ("M3,3 L10,3 L10,10 L3,10 Z M14,3 L21,3 L21,10 L14,10 Z M3,14 L10,14 L10,21 L3,21 Z M14,14 L21,14 L21,21 L14,21 Z",
            "Registry", "IFEO Debugger & AppInit_DLLs",
            "Registry", "IFEO debugger & AppInit_DLLs hooks"),
        ["run_history"] = ("M12,2 A10,10 0 1 0 12,22 A10,10 0 1 0 12,2 Z M12,6 L12,12 L16,14",
            "Lịch sử chạy", "Dấu vết RunMRU, Prefetch, BAM & MuiCache",
            "Run history", "RunMRU, Prefetch, BAM & MuiCache traces"),
        ["hidden_tasks"] = ("M3,5 L21,5 L21,21 L3,21 Z M3,10 L21,10 M8,3 L8,7 M16,3 L16,7",
            "Tác vụ ẩn", "Tác vụ lịch chạy từ Temp hoặc lệnh mã hoá",
            "Hidden tasks", "Scheduled tasks from Temp or encoded commands"),
        ["trace_wiping"] = ("M3,6 L21,6 M8,6 L8,3 L16,3 L16,6 M5,6 L6,21 L18,21 L19,6 M10,10 L10,17 M14,10 L14,17",
            "Xoá dấu vết", "Nhật ký Windows bị tắt hoặc vừa bị xoá",
            "Trace wiping", "Windows logs disabled or recently cleared"),
        ["code_injection"] = ("M8,6 L2,12 L8,18 M16,6 L22,12 L16,18 M14,4 L10,20",
            "Chèn mã (Injection)", "DLL lạ & vùng nhớ bị chèn vào FiveM",
            "Code injection", "Foreign DLLs & injected memory in FiveM"),
        ["disguised_processes"] = ("M2,12 C5,6 19,6 22,12 C19,18 5,18 2,12 Z M12,9 A3,3 0 1 0 12,15 A3,3 0 1 0 12,9 Z",
            "Tiến trình giả mạo", "Exe mạo danh tiến trình hệ thống",
            "Disguised processes", "Executables posing as system processes"),
        ["windows_files"] = ("M3,4 L11,3 L11,11 L3,11 Z M13,3 L21,2 L21,11 L13,11 Z M3,13 L11,13 L11,21 L3,20 Z M13,13 L21,13 L21,22 L13,21 Z",
            "Tệp hệ thống Windows", "Toàn vẹn các DLL lõi của Windows",
            "Windows files", "Integrity of core Windows DLLs"),
        ["antivirus"] = ("M12,2 L20,5 L20,11 C20,16 16.5,20 12,22 C7.5,20 4,16 4,11 L4,5 Z",
            "Diệt virus", "Bảo vệ thời gian thực của Defender",
            "Antivirus status", "Defender real-time protection"),
        ["spoofed_pcie"] = ("M2,7 L22,7 L22,17 L2,17 Z M6,17 L6,21 M10,17 L10,21 M14,17 L14,21 M18,17 L18,21 M6,10 L12,10 L12,14 L6,14 Z",
            "Thiết bị PCIe giả", "Thiết bị PCIe mang tên card DMA",
            "Spoofed PCIe devices", "PCIe devices named like DMA cards"),
    };

    // Card order on the window.
    private readonly IAntiCheatCheck[] _checks =
    {
        new RunningCheatsCheck(), new CheatSitesCheck(), new CheatObjectsCheck(), new DriversDmaCheck(),
        new DseVmCheck(), new HwidSpoofCheck(), new RegistryIntegrityCheck(), new RunHistoryCheck(),
        new HiddenTasksCheck(), new TraceWipingCheck(), new CodeInjectionCheck(), new DisguisedProcessCheck(),
        new WindowsFilesCheck(), new AntivirusCheck(), new SpoofedPcieCheck()
    };

    public IReadOnlyList<CheckItemModel> CreateCheckItems()
        => _checks.Select(c => new CheckItemModel { Key = c.Key, IconData = Texts[c.Key].Icon }).ToList();

    public static void LocalizeCheckItems(IReadOnlyList<CheckItemModel> items, bool vi)
    {
        foreach (var item in items)
        {
            if (!Texts.TryGetValue(item.Key, out var t)) continue;
            item.DisplayName = vi ? t.ViName : t.EnName;
            item.ShortDesc = vi ? t.ViDesc : t.EnDesc;
        }
    }

    /// <summary>
    /// Runs each item's check in turn, then the critical blocking-exe and script-host passes. Item
    /// properties are set in the caller's context (the UI thread for the window), since the checks
    /// do their heavy work on the thread pool. Cancellation propagates; any other error of a check
    /// or pass becomes a warning.
    /// </summary>
    public async Task<FullScanReport> RunFullScanAsync(IReadOnlyList<CheckItemModel> items, IProgress<double> progress, bool blockOnWarnings, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var failures = new List<string>();
        var warnings = new List<string>();
        // One step per item plus the monitor passes.
        int steps = items.Count + 1;

        foreach (var item in items)
            item.Status = CheckSeverity.Pending;
        progress.Report(0);

        for (int i = 0; i < items.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var item = items[i];
            var check = _checks.First(c => c.Key == item.Key);
            item.Status = CheckSeverity.Running;

            CheckOutcome outcome;
            try
            {
                outcome = await check.ExecuteAsync(ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                outcome = new CheckOutcome(CheckSeverity.Warning, ex.Message, new[] { $"{check.DisplayName}: {ex.Message}" });
            }

            item.Status = outcome.Severity;
            item.Detail = outcome.Detail;
            // Findings keep their file paths; the window cuts them out for its Open Folder button.
            var lines = outcome.Findings is { Count: > 0 } ? outcome.Findings : new[] { outcome.Detail };
            if (outcome.Severity == CheckSeverity.Fail) failures.AddRange(lines);
            else if (outcome.Severity == CheckSeverity.Warning) warnings.AddRange(lines);

            progress.Report(100.0 * (i + 1) / steps);
        }

        // The monitor's passes; RunningCheatsCheck merges the same issues, so repeats are skipped.
        ct.ThrowIfCancellationRequested();
        var passes = new (string Name, Func<(List<string> issues, List<UnknownExeFinding> findings)> Run)[]
        {
            ("Blocking executables", () => UnknownExeMonitor.EvaluateInitialBlockingExes(true)),
            ("Script hosts", UnknownExeMonitor.EvaluateScriptHostsAndWebCheats)
        };
        foreach (var pass in passes)
        {
            try
            {
                var (issues, _) = await Task.Run(pass.Run, ct);
                foreach (var issue in issues)
                {
                    if (failures.Contains(issue, StringComparer.OrdinalIgnoreCase) || warnings.Contains(issue, StringComparer.OrdinalIgnoreCase))
                        continue;
                    (issue.StartsWith("[REVIEW] ", StringComparison.Ordinal) ? warnings : failures).Add(issue);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                warnings.Add($"{pass.Name}: {ex.Message}");
            }
        }
        progress.Report(100);

        var report = new FullScanReport
        {
            Passed = failures.Count == 0 && (!blockOnWarnings || warnings.Count == 0),
            Duration = sw.Elapsed
        };
        report.Failures.AddRange(failures);
        report.Warnings.AddRange(warnings);
        return report;
    }

    /// <summary>
    /// The per-second runtime pass: the critical blocking-exe pass, skipping the PIDs the window has
    /// already verified; a clean pass refreshes that cache.
    /// </summary>
    public (bool passed, List<string> details, List<UnknownExeFinding> findings) RunFastProcessDeltaCheck(HashSet<int> safePids)
    {
        var (issues, findings) = UnknownExeMonitor.EvaluateInitialBlockingExes(true, safePids);
        return (issues.Count == 0, issues, findings);
    }

    /// <summary>
    /// The in-game pass: the code injection check (a Fail counts) and the memory handle holders of
    /// the running game process.
    /// </summary>
    public async Task<(bool passed, List<string> details)> RunDeepRuntimeCheckAsync(CancellationToken ct)
    {
        var details = new List<string>();
        var outcome = await _checks.OfType<CodeInjectionCheck>().First().ExecuteAsync(ct);
        if (outcome.Severity == CheckSeverity.Fail)
            details.AddRange(outcome.Findings is { Count: > 0 } ? outcome.Findings : new[] { outcome.Detail });

        // ExecuteAsync already reports handle holders of the same processes, so repeats are skipped.
        var (reasons, _) = await Task.Run(() => CodeInjectionCheck.ScanActiveFiveMHandleHolders(), ct);
        foreach (var reason in reasons)
        {
            if (!details.Contains(reason, StringComparer.OrdinalIgnoreCase))
                details.Add(reason);
        }
        return (details.Count == 0, details);
    }
}
