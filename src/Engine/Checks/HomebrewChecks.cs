/*
 * Runs a set of independent Windows environment checks, each implementing IAntiCheatCheck, whose
 * scans run inside Task.Run with the caller's cancellation token. Each check gathers text entries
 * into failure and warning lists. It then maps them to one CheckOutcome in which Fail outranks
 * Warning and Warning outranks Pass. Sources include the process list, window titles, named pipes,
 * loaded drivers, PCI and BIOS registry data, code integrity flags, service names, IFEO and
 * AppInit values, execution traces, scheduled task files and event logs. Most probes catch and
 * discard their own exceptions, so a source that cannot be read adds nothing rather than failing
 * the check. The checks share no mutable state; only static keyword arrays and CheatSignatures
 * lookups are reused.
 */
using FiveMLauncherAC.Models;
using FiveMLauncherAC.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace FiveMLauncherAC.Engine.Checks
{
    /// <summary>
    /// Matches every running process except this one against four keyword lists. Each is matched by
    /// the process name, the embedded original file name and the product name. Critical and
    /// debugger matches become failures, and developer-tool and sniffer matches become warnings.
    /// Findings from UnknownExeMonitor are then merged in before the outcome is chosen.
    /// </summary>
    public sealed class RunningCheatsCheck : IAntiCheatCheck
    {
        public string Key => "running_cheats";
        public string DisplayName => "Running cheats";

        public Task<CheckOutcome> ExecuteAsync(CancellationToken ct)
        {
            // Passing ct to Task.Run means a token cancelled before the task starts yields a
            // cancelled task without scanning. The ThrowIfCancellationRequested call sits outside
            // the per-process try, so cancellation propagates instead of being swallowed by that
            // try's catch.
            return Task.Run(() =>
            {
                var findings = new List<string>();
                var warnings = new List<string>();

                // GetProcesses returns a snapshot, so processes started during the scan are missed
                // and ones that exit may throw when read; the per-process catch absorbs the
                // latter.
                foreach (var p in Process.GetProcesses())
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        // The continue still runs the finally block below, so the skipped Process
                        // object for this program is disposed too.
                        if (p.Id == Environment.ProcessId) continue;
                        string name = p.ProcessName;

                        string product = "";
                        string originalFileName = "";
                        // Reading MainModule can throw for protected or differently sized
                        // processes. The inner catch then leaves both strings empty, so only the
                        // process name is matched for that process.
                        try
                        {
                            string? fileName = p.MainModule?.FileName;
                            if (!string.IsNullOrEmpty(fileName))
                            {
                                var fvi = FileVersionInfo.GetVersionInfo(fileName);
                                // The embedded original file name, not the description, is read
                                // so a renamed executable can still match by the name it was built
                                // with.
                                originalFileName = fvi.OriginalFilename ?? "";
                                product = fvi.ProductName ?? "";
                            }
                        }
                        catch { }

                        // Check Critical Prohibited Keywords against process name, original file name and product name
                        foreach (var kw in CheatSignatures.CriticalProcessKeywords)
                        {
                            if (CheatSignatures.ContainsToken(name, kw) || CheatSignatures.ContainsToken(originalFileName, kw) || CheatSignatures.ContainsToken(product, kw))
                            {
                                findings.Add($"Active tool detected: {name} ({kw})");
                                // The break limits each list to one entry per process. The same
                                // process can still appear in several lists, for example once as a
                                // critical tool and once as a debugger.
                                break;
                            }
                        }

                        // Check Review Debuggers
                        foreach (var kw in CheatSignatures.ReviewDebuggerKeywords)
                        {
                            if (CheatSignatures.ContainsToken(name, kw) || CheatSignatures.ContainsToken(originalFileName, kw) || CheatSignatures.ContainsToken(product, kw))
                            {
                                // Debugger matches go into findings, not warnings, so they make
                                // the whole check Fail. The prefix marks them apart from critical
                                // hits in the listed details.
                                findings.Add($"[REVIEW] Debugger tool running (close before FiveM): {name} ({kw})");
                                break;
                            }
                        }

                        // Developer-tool matches only add warnings, which surface only when no
                        // finding of any kind exists.
                        foreach (var kw in CheatSignatures.WarningDevToolKeywords)
                        {
                            if (CheatSignatures.ContainsToken(name, kw) || CheatSignatures.ContainsToken(originalFileName, kw) || CheatSignatures.ContainsToken(product, kw))
                            {
                                warnings.Add($"Developer/Inspector tool open: {name} ({kw})");
                                break;
                            }
                        }

                        foreach (var kw in CheatSignatures.WarningSnifferKeywords)
                        {
                            // Sniffer keywords are tested against the name and original file name
                            // only; the product name is not consulted for this list.
                            if (CheatSignatures.ContainsToken(name, kw) || CheatSignatures.ContainsToken(originalFileName, kw))
                            {
                                warnings.Add($"Network debugger running: {name}");
                                break;
                            }
                        }
                    }
                    catch { }
                    finally
                    {
                        // Disposal runs for every enumerated process, whether it matched, was
                        // skipped or threw.
                        p.Dispose();
                    }
                }

                // Merge the executable monitor's blocking detections
                try
                {
                    // Only the first tuple element is used. The case-insensitive Contains stops an
                    // entry already produced by the process loop from being listed twice, even if
                    // it differs only in letter case.
                    var (blockingIssues, _) = UnknownExeMonitor.EvaluateInitialBlockingExes(true, null);
                    foreach (var item in blockingIssues)
                    {
                        if (!findings.Contains(item, StringComparer.OrdinalIgnoreCase))
                            findings.Add(item);
                    }

                    // Both monitor calls share one try, so an exception from the first skips the
                    // second merge entirely.
                    var (scriptHostIssues, _) = UnknownExeMonitor.EvaluateScriptHostsAndWebCheats();
                    foreach (var item in scriptHostIssues)
                    {
                        if (!findings.Contains(item, StringComparer.OrdinalIgnoreCase))
                            findings.Add(item);
                    }
                }
                catch { }

                // Once any finding exists, collected warnings are dropped from the outcome rather
                // than reported alongside.
                if (findings.Count > 0)
                {
                    return new CheckOutcome(CheckSeverity.Fail, $"{findings.Count} prohibited/unverified tool(s) running", findings);
                }

                if (warnings.Count > 0)
                {
                    // The count covers warnings from both the developer-tool and the sniffer
                    // lists.
                    return new CheckOutcome(CheckSeverity.Warning, $"{warnings.Count} sniffer tool(s) open", warnings);
                }

                return new CheckOutcome(CheckSeverity.Pass, "No cheat processes running");
            }, ct);
        }
    }

    /// <summary>
    /// Compares the titles of visible windows, as returned by NativeMethods, against
    /// CheatSiteWindowTokens using case-insensitive substring matching; its strongest result is a
    /// Warning.
    /// </summary>
    public sealed class CheatSitesCheck : IAntiCheatCheck
    {
        public string Key => "cheat_sites";
        public string DisplayName => "Cheat shop sites";

        public Task<CheckOutcome> ExecuteAsync(CancellationToken ct)
        {
            return Task.Run(() =>
            {
                var siteHits = new List<string>();
                
                // 1. Check window titles for webpage headers/URLs
                var titles = NativeMethods.GetVisibleWindowTitles();
                foreach (var title in titles)
                {
                    ct.ThrowIfCancellationRequested();
                    // There is no break here. A title containing two tokens yields two entries,
                    // and the same token in two windows yields two identical entries, since
                    // entries name the token rather than the title.
                    foreach (var kw in CheatSignatures.CheatSiteWindowTokens)
                    {
                        if (title.Contains(kw, StringComparison.OrdinalIgnoreCase))
                        {
                            siteHits.Add($"Active window matched '{kw}'");
                        }
                    }
                }

                if (siteHits.Count > 0)
                {
                    return new CheckOutcome(CheckSeverity.Warning, "Cheat portal window open", siteHits);
                }
                return new CheckOutcome(CheckSeverity.Pass, "No active cheat portals");
            }, ct);
        }
    }

    /// <summary>
    /// Lists the system's named pipes and reports any whose name matches a token in KnownPipeTokens
    /// through CheatSignatures.ContainsToken; any match makes the check Fail.
    /// </summary>
    public sealed class CheatObjectsCheck : IAntiCheatCheck
    {
        public string Key => "cheat_objects";
        public string DisplayName => "Cheat object names";

        private static readonly string[] KnownPipeTokens = new[]
        {
            "eulen", "redengine", "susano", "skript.gg", "cheatengine", "ce_pipe", "xenos_ipc"
        };

        public Task<CheckOutcome> ExecuteAsync(CancellationToken ct)
        {
            return Task.Run(() =>
            {
                var hits = new List<string>();

                // 1. Scan system named pipes
                try
                {
                    // On Windows, .NET can enumerate the \\.\pipe\ namespace like a directory,
                    // returning each pipe as a path whose file name part is the pipe name.
                    var pipes = Directory.GetFiles(@"\\.\pipe\");
                    foreach (var pipe in pipes)
                    {
                        // The OperationCanceledException clause below rethrows before the
                        // catch-all, so cancellation raised here reaches the caller instead of
                        // producing a Pass.
                        ct.ThrowIfCancellationRequested();
                        var name = Path.GetFileName(pipe);
                        // Without a break, a pipe whose name contains two tokens is reported
                        // twice.
                        foreach (var kw in KnownPipeTokens)
                        {
                            if (CheatSignatures.ContainsToken(name, kw))
                            {
                                hits.Add($"Suspicious named pipe: {name}");
                            }
                        }
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch { }

                if (hits.Count > 0)
                {
                    return new CheckOutcome(CheckSeverity.Fail, "Suspicious IPC object found", hits);
                }
                return new CheckOutcome(CheckSeverity.Pass, "IPC & window objects clean");
            }, ct);
        }
    }

    /// <summary>
    /// Runs three stages in order: loaded driver file names against VulnerableDrivers, then PCI
    /// enumeration key names against DmaHardwareIds, then a nested SpoofedPcieCheck. Driver matches
    /// return Fail before the nested check runs, and PCI matches only ever give a Warning.
    /// </summary>
    public sealed class DriversDmaCheck : IAntiCheatCheck
    {
        public string Key => "drivers_dma";
        public string DisplayName => "Drivers / DMA";

        /// <summary>
        /// Entries are compared to the loaded driver's file name exactly, ignoring case. A renamed
        /// driver file does not match, and the directory it was loaded from plays no part.
        /// </summary>
        private static readonly string[] VulnerableDrivers = new[]
        {
            "iqvw64e.sys", "capcom.sys", "dbutil_2_3.sys", "gdrv.sys",
            "rtcore64.sys", "ene.sys", "eneio64.sys", "zam64.sys", "procexp152.sys"
        };

        // Written as the Enum\PCI key names spell them (VEN_vendor&DEV_device).
        private static readonly string[] DmaHardwareIds = new[]
        {
            "VEN_10EE&DEV_0666",
            "VEN_10EE&DEV_7021",
            "VEN_0403&DEV_601F"
        };

        public Task<CheckOutcome> ExecuteAsync(CancellationToken ct)
        {
            return Task.Run(async () =>
            {
                var fails = new List<string>();
                var warnings = new List<string>();

                // 1. Check loaded BYOVD drivers
                try
                {
                    // Path.GetFileName strips each returned path to its last segment before the
                    // exact-name comparison below.
                    var drivers = NativeMethods.GetLoadedDriverPaths();
                    foreach (var driver in drivers)
                    {
                        ct.ThrowIfCancellationRequested();
                        var name = Path.GetFileName(driver);
                        if (VulnerableDrivers.Contains(name, StringComparer.OrdinalIgnoreCase))
                        {
                            fails.Add($"Vulnerable BYOVD driver loaded: {name}");
                        }
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch { }

                // 2. Check PCIe "PCI" registry for FPGA hardware footprint
                try
                {
                    // A missing Enum\PCI key yields null, so this stage adds nothing; access
                    // errors are caught below with the same effect.
                    using var pciKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\PCI");
                    if (pciKey != null)
                    {
                        var subKeys = pciKey.GetSubKeyNames();
                        foreach (var deviceId in subKeys)
                        {
                            ct.ThrowIfCancellationRequested();
                            foreach (var hwid in DmaHardwareIds)
                            {
                                // Substring matching lets a longer key name that carries extra
                                // parts after the listed vendor and device pair still match that
                                // pair.
                                if (deviceId.Contains(hwid, StringComparison.OrdinalIgnoreCase))
                                {
                                    warnings.Add($"Potential FPGA/DMA PCIe device ID: {deviceId}");
                                }
                            }
                        }
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch { }

                // This early return means PCI warnings collected above are discarded and the
                // nested PCIe check is never run when a driver failure exists.
                if (fails.Count > 0)
                {
                    return new CheckOutcome(CheckSeverity.Fail, "Prohibited kernel driver loaded", fails);
                }

                // 3. Run the spoofed PCIe check
                try
                {
                    var pcieCheck = new SpoofedPcieCheck();
                    // The nested check runs with the same token. Only its Fail result with
                    // non-null Findings is adopted, carrying its own Detail text. Its Warning or
                    // Pass results are ignored, and its non-cancellation exceptions are dropped.
                    var pcieResult = await pcieCheck.ExecuteAsync(ct);
                    if (pcieResult.Severity == CheckSeverity.Fail && pcieResult.Findings != null)
                    {
                        return new CheckOutcome(CheckSeverity.Fail, pcieResult.Detail, pcieResult.Findings);
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch { }

                if (warnings.Count > 0)
                {
                    return new CheckOutcome(CheckSeverity.Warning, "DMA hardware fingerprint seen", warnings);
                }
                return new CheckOutcome(CheckSeverity.Pass, "Kernel drivers & PCIe clean");
            }, ct);
        }
    }

    /// <summary>
    /// Reads kernel code integrity flags through NtQuerySystemInformation to detect test signing,
    /// kernel debugging or disabled signature enforcement, which are failures. It also searches
    /// three BIOS registry strings for virtual machine markers, which only warn.
    /// </summary>
    public sealed class DseVmCheck : IAntiCheatCheck
    {
        public string Key => "dse_vm";
        public string DisplayName => "DSE / VM";

        private static readonly string[] VmMarkers = new[]
        {
            "vmware", "virtualbox", "vbox", "qemu", "bochs", "xen"
        };

        public Task<CheckOutcome> ExecuteAsync(CancellationToken ct)
        {
            return Task.Run(async () =>
            {
                var fails = new List<string>();
                var warnings = new List<string>();

                // 1. Query SystemCodeIntegrityInformation for Test Signing / Kernel Debugging
                var info = new NativeMethods.SYSTEM_CODEINTEGRITY_INFORMATION();
                // Length is set to the managed struct size before the call and also passed as the
                // buffer size, so both agree with the layout the query fills in.
                info.Length = (uint)Marshal.SizeOf<NativeMethods.SYSTEM_CODEINTEGRITY_INFORMATION>();
                int retLen;
                int status = NativeMethods.NtQuerySystemInformation(
                    103,
                    ref info,
                    (int)info.Length,
                    out retLen);

                // A status of zero means success. Any other status skips all three flag tests, so
                // a failed query produces no failures rather than an error.
                if (status == 0)
                {
                    // Bit 0x2: Test Signing Enabled, Bit 0x80: Kernel Debugging Enabled
                    bool testSigning = (info.CodeIntegrityOptions & 0x2u) != 0;
                    bool kernelDebug = (info.CodeIntegrityOptions & 0x80u) != 0;
                    // Each flag is tested on its own, so one query can add up to three failure
                    // entries.
                    bool enabled = (info.CodeIntegrityOptions & 0x1u) != 0;

                    if (testSigning) fails.Add("Windows Test Signing mode is enabled");
                    if (kernelDebug) fails.Add("Windows Kernel Debugging is enabled");
                    if (!enabled) fails.Add("Driver Signature Enforcement (DSE) disabled");
                }

                // 2. Check BIOS/SMBIOS for VM Hypervisor marks
                try
                {
                    using var hwKey = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
                    if (hwKey != null)
                    {
                        // Missing values interpolate as empty text, so absent entries simply
                        // shorten the combined string. A marker matches anywhere inside it,
                        // including inside a longer word.
                        string combined = $"{hwKey.GetValue("SystemManufacturer")} {hwKey.GetValue("SystemProductName")} {hwKey.GetValue("BIOSVendor")}";

                        foreach (var marker in VmMarkers)
                        {
                            if (combined.Contains(marker, StringComparison.OrdinalIgnoreCase))
                            {
                                warnings.Add($"Virtual Machine environment detected ({marker})");
                                // The break caps this stage at one warning, naming the first
                                // marker in array order that matched.
                                break;
                            }
                        }
                    }
                }
                catch { }

                if (fails.Count > 0)
                {
                    // The Detail shows only the first failure in the order they were added, while
                    // the full list carries all of them.
                    return new CheckOutcome(CheckSeverity.Fail, fails[0], fails);
                }
                if (warnings.Count > 0)
                {
                    return new CheckOutcome(CheckSeverity.Warning, warnings[0], warnings);
                }
                return new CheckOutcome(CheckSeverity.Pass, "DSE active · Bare-metal PC");
            }, ct);
        }
    }

    /// <summary>
    /// Looks for signs of hardware identifier tampering: a blank or placeholder MachineGuid, or a
    /// suspicious baseboard product string, both failures. It also checks for service names
    /// containing spoofer-related keywords, which only warn.
    /// </summary>
    public sealed class HwidSpoofCheck : IAntiCheatCheck
    {
        public string Key => "hwid_spoofing";
        public string DisplayName => "HWID spoofing";

        private static readonly string[] SpooferServices = new[]
        {
            "amidewin", "spoofer", "hwidspoofer", "kdmapper", "volumeid"
        };

        public Task<CheckOutcome> ExecuteAsync(CancellationToken ct)
        {
            return Task.Run(async () =>
            {
                var findings = new List<string>();
                var warnings = new List<string>();

                // 1. MachineGuid check
                try
                {
                    using var cryptoKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                    string? machineGuid = cryptoKey?.GetValue("MachineGuid")?.ToString();
                    // A missing key or value gives null, which fails the whitespace test and is
                    // reported the same way as either placeholder GUID pattern.
                    if (string.IsNullOrWhiteSpace(machineGuid) ||
                        machineGuid.Equals("00000000-0000-0000-0000-000000000000", StringComparison.OrdinalIgnoreCase) ||
                        machineGuid.Equals("ffffffff-ffff-ffff-ffff-ffffffffffff", StringComparison.OrdinalIgnoreCase))
                    {
                        findings.Add("Invalid or zeroed Windows MachineGuid");
                    }
                }
                catch { }

                // 2. Baseboard / Hardware spoofing
                try
                {
                    using var hwKey = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
                    // A missing key or value becomes an empty string, which matches neither the
                    // substring test nor the exact-value test.
                    string bBoard = hwKey?.GetValue("BaseBoardProduct")?.ToString() ?? "";
                    if (bBoard.Contains("spoof", StringComparison.OrdinalIgnoreCase) || bBoard.Equals("123456789", StringComparison.OrdinalIgnoreCase))
                    {
                        findings.Add($"Spoofed baseboard string: {bBoard}");
                    }
                }
                catch { }

                // 3. Services registry spoofer scan
                try
                {
                    using var svcKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
                    if (svcKey != null)
                    {
                        // Every registered service or driver name under Services is scanned,
                        // whether or not it is currently running.
                        var names = svcKey.GetSubKeyNames();
                        foreach (var svc in names)
                        {
                            ct.ThrowIfCancellationRequested();
                            // There is no break. A service named hwidspoofer contains both spoofer
                            // and hwidspoofer, so it is listed twice.
                            foreach (var kw in SpooferServices)
                            {
                                if (svc.Contains(kw, StringComparison.OrdinalIgnoreCase))
                                {
                                    warnings.Add($"Suspicious service entry: {svc}");
                                }
                            }
                        }
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch { }

                // Baseboard and MachineGuid failures take precedence; service warnings are then
                // left out of the outcome.
                if (findings.Count > 0)
                {
                    return new CheckOutcome(CheckSeverity.Fail, "HWID tampering detected", findings);
                }
                if (warnings.Count > 0)
                {
                    return new CheckOutcome(CheckSeverity.Warning, "Possible spoofer service trace", warnings);
                }
                return new CheckOutcome(CheckSeverity.Pass, "Hardware identifiers consistent");
            }, ct);
        }
    }

    /// <summary>
    /// Reports a failure when a Debugger value is set under Image File Execution Options for any of
    /// four image names, or when AppInit_DLLs loading is switched on with a non-empty DLL list.
    /// </summary>
    public sealed class RegistryIntegrityCheck : IAntiCheatCheck
    {
        public string Key => "registry";
        public string DisplayName => "Registry";

        public Task<CheckOutcome> ExecuteAsync(CancellationToken ct)
        {
            return Task.Run(async () =>
            {
                var findings = new List<string>();

                // 1. Check Image File Execution Options (IFEO) Debugger injection on FiveM
                try
                {
                    // One try encloses the whole loop, so an exception while reading one image's
                    // key stops the scan of the names after it.
                    var keys = new[] { "FiveM.exe", "FiveM_GTAProcess.exe", "GTA5.exe", "BelroTor.exe" };
                    foreach (var k in keys)
                    {
                        using var ifeo = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\{k}");
                        // Any non-blank Debugger value counts, whatever program it points to.
                        string? dbg = ifeo?.GetValue("Debugger")?.ToString();
                        if (!string.IsNullOrWhiteSpace(dbg))
                        {
                            findings.Add($"IFEO Debugger attached to {k}: {dbg}");
                        }
                    }
                }
                catch { }

                // 2. AppInit_DLLs inject checking
                try
                {
                    using var winKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows");
                    // A missing value defaults to 0. A value that cannot convert to an integer
                    // throws, and the catch below then skips the AppInit test without a finding.
                    int load = Convert.ToInt32(winKey?.GetValue("LoadAppInit_DLLs") ?? 0);
                    string dlls = winKey?.GetValue("AppInit_DLLs")?.ToString()?.Trim() ?? "";
                    // Both conditions are required. For example, a DLL list present with the
                    // switch set to 0 yields nothing, and so does a list of only spaces, which
                    // trims to empty.
                    if (load == 1 && !string.IsNullOrEmpty(dlls))
                    {
                        findings.Add($"AppInit_DLLs active: {dlls}");
                    }
                }
                catch { }

                if (findings.Count > 0)
                {
                    return new CheckOutcome(CheckSeverity.Fail, "Registry injection/hijack detected", findings);
                }
                return new CheckOutcome(CheckSeverity.Pass, "Registry hooks & IFEO clean");
            }, ct);
        }
    }

    /// <summary>
    /// Searches four Windows execution traces for CheatBinaries keywords: the Run dialog history,
    /// Prefetch files from the last seven days, BAM entries for every user SID and the current
    /// user's MuiCache. Every hit is only a Warning.
    /// </summary>
    public sealed class RunHistoryCheck : IAntiCheatCheck
    {
        public string Key => "run_history";
        public string DisplayName => "Run history";

        private static readonly string[] CheatBinaries = new[]
        {
            "eulen", "redengine", "skript", "susano", "cheatengine", "xenos", "kdmapper"
        };

        public Task<CheckOutcome> ExecuteAsync(CancellationToken ct)
        {
            return Task.Run(async () =>
            {
                var hits = new List<string>();

                // 1. RunMRU (Win+R) history
                try
                {
                    using var runMruKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\RunMRU");
                    if (runMruKey != null)
                    {
                        var valueNames = runMruKey.GetValueNames();
                        foreach (var val in valueNames)
                        {
                            string cmd = runMruKey.GetValue(val)?.ToString() ?? "";
                            foreach (var bin in CheatBinaries)
                            {
                                // There is no break. A command containing two keywords adds two
                                // entries, and each entry names the keyword rather than the full
                                // command.
                                if (cmd.Contains(bin, StringComparison.OrdinalIgnoreCase))
                                {
                                    hits.Add($"RunMRU trace: {bin}");
                                }
                            }
                        }
                    }
                }
                catch { }

                // 2. Prefetch history
                try
                {
                    // Directory.EnumerateFiles is lazy, so access errors can surface during the
                    // loop as well as at the call. Both are inside this try and result in no
                    // Prefetch hits.
                    string prefetchPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Prefetch");
                    if (Directory.Exists(prefetchPath))
                    {
                        var files = Directory.EnumerateFiles(prefetchPath, "*.pf");
                        foreach (var file in files)
                        {
                            ct.ThrowIfCancellationRequested();
                            string fName = Path.GetFileName(file);
                            foreach (var bin in CheatBinaries)
                            {
                                if (fName.Contains(bin, StringComparison.OrdinalIgnoreCase))
                                {
                                    var lastWrite = File.GetLastWriteTimeUtc(file);
                                    // The file's last write time in UTC stands in for its last
                                    // run. For example, a matching file last written eight days
                                    // ago gives a TotalDays above 7 and is skipped.
                                    if ((DateTime.UtcNow - lastWrite).TotalDays <= 7)
                                    {
                                        hits.Add($"Recent prefetch ({lastWrite:yyyy-MM-dd}): {fName}");
                                    }
                                }
                            }
                        }
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch { }

                // 3. Windows Background Activity Moderator (BAM) tracking
                try
                {
                    using var bamKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\bam\State\UserSettings");
                    if (bamKey != null)
                    {
                        var sids = bamKey.GetSubKeyNames();
                        foreach (var sid in sids)
                        {
                            ct.ThrowIfCancellationRequested();
                            // Each user's key is disposed at the end of its own iteration. A SID
                            // key that cannot be opened is skipped rather than ending the stage.
                            using var userKey = bamKey.OpenSubKey(sid);
                            if (userKey == null) continue;
                            var values = userKey.GetValueNames();
                            foreach (var val in values)
                            {
                                foreach (var bin in CheatBinaries)
                                {
                                    // BAM value names are executable paths, so the keyword is
                                    // matched against the whole path, and only its file name part
                                    // is reported.
                                    if (val.Contains(bin, StringComparison.OrdinalIgnoreCase))
                                    {
                                        hits.Add($"BAM trace: {Path.GetFileName(val)}");
                                        // The break gives one entry per value. The same executable
                                        // recorded under two user SIDs still yields two entries.
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch { }

                // 4. MuiCache tracking
                try
                {
                    using var muiKey = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache");
                    if (muiKey != null)
                    {
                        var values = muiKey.GetValueNames();
                        foreach (var val in values)
                        {
                            string data = muiKey.GetValue(val)?.ToString() ?? "";
                            foreach (var bin in CheatBinaries)
                            {
                                // Both the value name and its data are searched, so a keyword
                                // appearing only in a program's cached display name still counts.
                                if (val.Contains(bin, StringComparison.OrdinalIgnoreCase) || data.Contains(bin, StringComparison.OrdinalIgnoreCase))
                                {
                                    hits.Add($"MuiCache trace: {bin}");
                                    break;
                                }
                            }
                        }
                    }
                }
                catch { }

                if (hits.Count > 0)
                {
                    // All four stages feed one list, so the count mixes hits from different
                    // sources and may include repeats.
                    return new CheckOutcome(CheckSeverity.Warning, $"{hits.Count} suspicious history entry", hits);
                }
                return new CheckOutcome(CheckSeverity.Pass, "Recent execution history clean");
            }, ct);
        }
    }

    /// <summary>
    /// Reads every file directly inside the Windows task store and flags those that reference the
    /// per-user Temp folder or carry an encoded command switch. Task files in subfolders are not
    /// scanned, and the result is at most a Warning.
    /// </summary>
    public sealed class HiddenTasksCheck : IAntiCheatCheck
    {
        public string Key => "hidden_tasks";
        public string DisplayName => "Hidden tasks";

        public Task<CheckOutcome> ExecuteAsync(CancellationToken ct)
        {
            return Task.Run(async () =>
            {
                var hits = new List<string>();

                // Scan System32\Tasks folder for hidden scheduled tasks pointing to AppData/Local/Temp
                try
                {
                    string tasksDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "Tasks");
                    if (Directory.Exists(tasksDir))
                    {
                        var files = Directory.EnumerateFiles(tasksDir, "*", SearchOption.TopDirectoryOnly);
                        foreach (var file in files)
                        {
                            ct.ThrowIfCancellationRequested();
                            // The per-file try lets an unreadable task file be skipped without
                            // ending the scan of the rest.
                            try
                            {
                                string content = File.ReadAllText(file);
                                if (content.Contains(@"\AppData\Local\Temp", StringComparison.OrdinalIgnoreCase) ||
                                    content.Contains("-EncodedCommand", StringComparison.OrdinalIgnoreCase))
                                {
                                    // A file containing "Microsoft" anywhere outside the task
                                    // schema's namespace address, which every task file carries, is
                                    // never reported, even if it also points into Temp or uses an
                                    // encoded command.
                                    if (!content.Replace("schemas.microsoft.com", "", StringComparison.OrdinalIgnoreCase).Contains("Microsoft", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // For example, a task file launching a script from the
                                        // Temp folder whose text nowhere else contains that vendor
                                        // word is listed here by file name.
                                        hits.Add($"Suspicious task: {Path.GetFileName(file)}");
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch { }

                if (hits.Count > 0)
                {
                    return new CheckOutcome(CheckSeverity.Warning, $"{hits.Count} suspicious task(s)", hits);
                }
                return new CheckOutcome(CheckSeverity.Pass, "Scheduled tasks verified");
            }, ct);
        }
    }

    /// <summary>
    /// Looks for four signs that logging was turned off or cleared: a disabled EventLog service, a
    /// disabled Prefetcher, and a clear event in the Security log or in the System log within the
    /// last day. Each sign is probed independently and only ever yields a Warning.
    /// </summary>
    public sealed class TraceWipingCheck : IAntiCheatCheck
    {
        public string Key => "trace_wiping";
        public string DisplayName => "Trace wiping";

        public Task<CheckOutcome> ExecuteAsync(CancellationToken ct)
        {
            return Task.Run(async () =>
            {
                var hits = new List<string>();

                // 1. Windows EventLog service disabled
                try
                {
                    using var evKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\EventLog");
                    // A missing key or value defaults to 2. Only a start value of exactly 4, which
                    // the message reports as disabled, adds a hit.
                    var start = Convert.ToInt32(evKey?.GetValue("Start") ?? 2);
                    if (start == 4)
                    {
                        hits.Add("Windows EventLog service is disabled (use Restore Windows logging)");
                    }
                }
                catch { }

                // 2. Prefetch folder disabled
                try
                {
                    using var prefetchKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters");
                    if (prefetchKey != null)
                    {
                        // A missing value defaults to 3 and a missing key skips the test, so only
                        // an explicit 0 is reported.
                        var enablePrefetcher = Convert.ToInt32(prefetchKey.GetValue("EnablePrefetcher") ?? 3);
                        if (enablePrefetcher == 0)
                        {
                            hits.Add("Windows Prefetcher disabled");
                        }
                    }
                }
                catch { }

                // 3. Security log wiped recently (Event ID 1102)
                try
                {
                    // The XPath filter keeps events with ID 1102 whose age is at most 86,400,000
                    // milliseconds, which is 24 hours. Reading the Security log can be refused
                    // without elevation; the catch then leaves no hit.
                    string query = "*[System[(EventID=1102) and TimeCreated[timediff(@SystemTime) <= 86400000]]]";
                    using var reader = new EventLogReader(new EventLogQuery("Security", PathType.LogName, query));
                    // ReadEvent returns the first matching record or null, so one cleared-log
                    // event is enough and the rest are not read.
                    using var ev = reader.ReadEvent();
                    if (ev != null)
                    {
                        hits.Add("Security audit log was cleared within last 24h (Event 1102)");
                    }
                }
                catch { }

                // 4. System log wiped recently (Event ID 104)
                try
                {
                    // The same 24-hour filter is applied to event ID 104 in the System log, and a
                    // read failure is again treated as no evidence.
                    string query = "*[System[(EventID=104) and TimeCreated[timediff(@SystemTime) <= 86400000]]]";
                    using var reader = new EventLogReader(new EventLogQuery("System", PathType.LogName, query));
                    using var ev = reader.ReadEvent();
                    if (ev != null)
                    {
                        hits.Add("System event log was cleared within last 24h (Event 104)");
                    }
                }
                catch { }

                if (hits.Count > 0)
                {
                    return new CheckOutcome(CheckSeverity.Warning, "Logging disabled or recently cleared", hits);
                }
                return new CheckOutcome(CheckSeverity.Pass, "Windows audit logging active");
            }, ct);
        }
    }
}
