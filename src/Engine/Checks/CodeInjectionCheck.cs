/*
 * Enumerates FiveM client processes and walks each one's loaded non-exe modules. It skips modules
 * under Windows or Program Files, modules in a known install root unless the name is a proxy-DLL
 * name, and listed game libraries inside the game folder. Remaining modules are judged by a trust
 * verdict cached per path, size and write time. An untrusted module becomes a failure, a [REVIEW]
 * failure or a graphics-wrapper warning, depending on hard markers and location. Processes whose
 * name contains GTAProcess also get a memory sweep for PE headers, a suspicious-thread count and a
 * handle-holder scan. Any failure reason outranks all warnings, and warnings outrank a pass.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using FiveMLauncherAC.Models;
using FiveMLauncherAC.Services;

namespace FiveMLauncherAC.Engine.Checks;

/// <summary>
/// Scans every running FiveM process for modules loaded outside Windows, Program Files and the FiveM tree
/// that are neither signed by a trusted vendor nor a recognized graphics mod / recorder hook; known game
/// libraries (bink2w64, gfsdk, steam_api) inside the GTA V folder are allowlisted. GTAProcess instances are
/// additionally scanned for manual-mapped PE images, suspicious threads and external memory handle holders.
/// </summary>
public sealed class CodeInjectionCheck : IAntiCheatCheck
{
    // Caching the trusted verdict per (path|size|lastWriteTicks) avoids re-verifying signatures
    // of the same installed DLLs on every scan. Concurrent because scans may run in parallel.
    private static readonly ConcurrentDictionary<string, bool> _trustedModuleCache = new(StringComparer.OrdinalIgnoreCase);

    // Script hosts and shells are never trusted as memory handle holders, even when validly signed.
    private static readonly HashSet<string> NeverTrustHandleHolderNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "python", "pythonw", "py", "cmd", "powershell", "pwsh", "node", "deno", "bun",
        "wscript", "cscript", "mshta", "dotnet", "java", "javaw", "autohotkey", "autohotkeyu64"
    };

    public string Key => "code_injection";
    public string DisplayName => "Code injection";

    /// <summary>
    /// A module is trusted if it has a valid signature from a TrustedOverlaySigners entry, is on
    /// the hash whitelist, is a recognized graphics-mod file or is a recorder hook in its own
    /// folder. The key includes length and last-write ticks, so a file replaced at the same path
    /// gets a fresh verdict. A missing file or an exception returns false without caching anything.
    /// </summary>
    private static bool IsModuleTrustedCached(string modPath)
    {
        try
        {
            var fi = new FileInfo(modPath);
            if (!fi.Exists)
            {
                return false;
            }

            var cacheKey = $"{modPath}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}";
            if (_trustedModuleCache.TryGetValue(cacheKey, out var cached))
            {
                return cached;
            }

            // The tests short-circuit left to right, so the file-reading tests run only when the
            // signature test fails.
            var trusted = (NativeMethods.HasValidAuthenticodeSignature(modPath, out var modSigner)
                    && CheatSignatures.IsSignedByTrustedEntity(modSigner, CheatSignatures.TrustedOverlaySigners))
                || CheatSignatures.IsWhitelistedReShadeDll(modPath)
                || CheatSignatures.IsKnownGraphicsModFile(modPath, out _)
                || IsKnownTrustedRecorderHookFallback(modPath);

            // Bounded growth: drop the cache wholesale at a threshold — entries are re-validated by
            // size+mtime on the next scan anyway, so there is no stale-trust risk, just a re-verify.
            if (_trustedModuleCache.Count > 1000)
            {
                _trustedModuleCache.Clear();
            }

            _trustedModuleCache[cacheKey] = trusted;
            return trusted;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Collects external processes holding memory handles to any running FiveM*GTAProcess* instance.
    /// Reasons end in the holder's "<exe> (full path)" pair; findings carry Pid/AllPids/SignatureStatus.
    /// </summary>
    public static (List<string> Reasons, List<UnknownExeFinding> Findings) ScanActiveFiveMHandleHolders()
    {
        var reasons = new List<string>();
        var findings = new List<UnknownExeFinding>();
        // Matches process names that start with FiveM and contain GTAProcess, excluding this
        // process. ToList takes a snapshot so each Process object can be disposed inside the loop.
        foreach (var proc in Process.GetProcesses().Where(p =>
                     p.Id != Environment.ProcessId
                     && p.ProcessName.StartsWith("FiveM", StringComparison.OrdinalIgnoreCase)
                     && p.ProcessName.Contains("GTAProcess", StringComparison.OrdinalIgnoreCase)).ToList())
        {
            try
            {
                // Passing the findings list makes the helper also build UnknownExeFinding records.
                // A failure on one process is swallowed so the remaining processes are still
                // scanned.
                CollectFiveMHandleHoldersForPid(proc.Id, proc.ProcessName, reasons, findings);
            }
            catch
            {
                // best effort
            }
            finally
            {
                proc.Dispose();
            }
        }

        return (reasons, findings);
    }

    /// <summary>
    /// Adds one reason per process that holds a handle to gtaPid and is neither on a trusted system
    /// path nor signed by a trusted vendor. When findings is non-null it also adds one finding per
    /// such process. Script and shell hosts are reported whatever their path or signature, and the
    /// access mask prints in hex, e.g. 4096 as 0x1000.
    /// </summary>
    private static void CollectFiveMHandleHoldersForPid(int gtaPid, string gtaProcName, List<string> reasons, List<UnknownExeFinding>? findings = null)
    {
        var holders = SelvoNexBridge.FindFiveMHandleHolders(gtaPid);
        foreach (var (holderPid, access) in holders)
        {
            // A holder whose image path cannot be read is skipped rather than reported.
            var holderPath = NativeMethods.GetProcessImagePath(holderPid);
            if (string.IsNullOrWhiteSpace(holderPath))
            {
                continue;
            }

            // The extension is dropped so the name compares directly with set entries such as
            // python.
            var holderName = Path.GetFileNameWithoutExtension(holderPath);
            // Never-trust set (script hosts) is checked FIRST — before vendor allowlists, since such hosts can carry a valid signature.
            var neverTrust = NeverTrustHandleHolderNames.Contains(holderName);
            if (!neverTrust
                && (UnknownExeMonitor.IsSelfOrTrustedSystemPath(holderPath, holderName)
                || (NativeMethods.HasValidAuthenticodeSignature(holderPath, out var holderSigner)
                    && CheatSignatures.IsSignedByTrustedEntity(holderSigner, UnknownExeMonitor.TrustedVendors))))
            {
                continue;
            }

            var finding = neverTrust
                ? $"Scripting/shell host holding memory handle (0x{access:X}) to {gtaProcName}: {holderName}.exe ({holderPath})"
                : $"External memory handle (0x{access:X}) to {gtaProcName} held by {holderName}.exe ({holderPath})";
            reasons.Add(finding);
            if (findings is not null)
            {
                // Script hosts report their command line as the window title.
                string? commandLine = neverTrust ? NativeMethods.GetProcessCommandLine(holderPid) : null;
                // Sha256 is empty when the holder's file is missing, oversized or unreadable.
                findings.Add(new UnknownExeFinding
                {
                    Pid = holderPid,
                    AllPids = new List<int> { holderPid },
                    ProcessName = holderName,
                    WindowTitle = !string.IsNullOrWhiteSpace(commandLine) ? commandLine!.Trim() : $"(Handle 0x{access:X} -> {gtaProcName})",
                    ExePath = holderPath,
                    SignatureStatus = neverTrust ? $"Script Host ({holderName})" : "Untrusted Handle Holder",
                    Sha256 = CheatSignatures.ComputeFileSha256Safe(holderPath),
                    ProductInfo = finding
                });
            }
        }
    }

    /// <summary>
    /// Recognizes recorder and overlay hook DLLs by file name together with a matching vendor
    /// folder in the path. Anything under downloads or desktop is rejected first. The first hook
    /// family also passes when its vendor's processes are running, even outside its folder, but
    /// every match must still be free of hard cheat markers.
    /// </summary>
    private static bool IsKnownTrustedRecorderHookFallback(string modPath)
    {
        try
        {
            // The path is lowercased and normalized to backslashes so the folder tests below can
            // be plain substring checks.
            var p = modPath.Replace('/', '\\').ToLowerInvariant();
            if (p.Contains("\\downloads\\") || p.Contains("\\desktop\\"))
            {
                return false;
            }

            var name = Path.GetFileName(modPath);
            var medalHook = name.StartsWith("medal-hook", StringComparison.OrdinalIgnoreCase);
            // This is satisfied either by the vendor folder appearing in the path or by a running
            // process with one of the two vendor process names.
            var medalRunning = p.Contains("\\medal") || Process.GetProcessesByName("Medal").Length > 0 || Process.GetProcessesByName("MedalEncoder").Length > 0;
            if (medalHook && medalRunning)
            {
                return !UnknownExeMonitor.ContainsHardCheatMarker(modPath);
            }

            var obsHook = (name.Equals("graphics-hook64.dll", StringComparison.OrdinalIgnoreCase)
                           || name.Equals("graphics-hook32.dll", StringComparison.OrdinalIgnoreCase)
                           || name.StartsWith("obs-vulkan", StringComparison.OrdinalIgnoreCase))
                          && p.Contains("\\obs-studio\\");
            var rtssHook = (name.Equals("rtsshooks64.dll", StringComparison.OrdinalIgnoreCase)
                            || name.Equals("rtsshooks.dll", StringComparison.OrdinalIgnoreCase))
                           && p.Contains("rivatuner statistics server\\");
            var discordHook = name.StartsWith("discordhook", StringComparison.OrdinalIgnoreCase)
                              && p.Contains("\\discord\\");
            // The two-letter name prefix is accepted only together with the vendor folder in the
            // path.
            var overwolfHook = name.StartsWith("ow", StringComparison.OrdinalIgnoreCase)
                               && p.Contains("\\overwolf\\");
            if (!(obsHook || rtssHook || discordHook || overwolfHook))
            {
                return false;
            }

            return !UnknownExeMonitor.ContainsHardCheatMarker(modPath);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Runs the scan on the thread pool. Graphics-wrapper notices are discarded whenever at least
    /// one failure reason exists.
    /// </summary>
    public Task<CheckOutcome> ExecuteAsync(CancellationToken ct) => Task.Run(() =>
    {
        var reasons = new List<string>();
        var overlayNotices = new List<string>();
        var winFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // %LocalAppData%\FiveM, used only as the fallback root.
        var localAppDataFiveM = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FiveM");
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var pfx86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        // Keeps names that equal FiveM or start with FiveM_, dropping any name containing Launcher
        // and this process itself. Names that also contain GTAProcess get the extra memory checks
        // further down.
        var fiveMProcesses = Process.GetProcesses()
            .Where(p => p.Id != Environment.ProcessId
                        && !p.ProcessName.Contains("Launcher", StringComparison.OrdinalIgnoreCase)
                        && (p.ProcessName.Equals("FiveM", StringComparison.OrdinalIgnoreCase)
                            || p.ProcessName.StartsWith("FiveM_", StringComparison.OrdinalIgnoreCase)))
            .ToList();

        // Known FiveM install roots; falls back to %LocalAppData%\FiveM when none are known.
        var fiveMRoots = FiveMService.GetKnownFiveMRoots()
            .Select(r => r.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                         + Path.DirectorySeparatorChar)
            .ToList();
        if (fiveMRoots.Count == 0)
        {
            fiveMRoots.Add(localAppDataFiveM.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                           + Path.DirectorySeparatorChar);
        }

        // Matched by file name, and only when the path also contains the game folder name, so the
        // same file name anywhere else still goes through the trust checks.
        var rockstarLibraries = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "gfsdk_shadowlib.dll", "gfsdk_shadowlib.win64.dll", "gfsdk_txaa_alpharesolve.win64.dll",
            "bink2w64.dll", "steam_api64.dll", "eossdk-win64-shipping.dll"
        };

        foreach (var proc in fiveMProcesses)
        {
            // Cancellation is checked once per process, not once per module.
            ct.ThrowIfCancellationRequested();
            try
            {
                // Reading Modules throws for a process this one cannot open; the catch below then
                // skips that whole process.
                foreach (ProcessModule module in proc.Modules)
                {
                    var modPath = module.FileName;
                    // Executables are skipped, including the process's own main image.
                    if (string.IsNullOrWhiteSpace(modPath) || modPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var modName = Path.GetFileName(modPath);
                    // A proxy-DLL name inside an install root is not skipped, because a file with
                    // that name there loads in place of the system copy. For example, dxgi.dll in
                    // the root goes on to the trust check, while other.dll in the same place is
                    // skipped.
                    if (CheatSignatures.PathStartsWithDirectory(modPath, winFolder)
                        || CheatSignatures.PathStartsWithDirectory(modPath, pf)
                        || CheatSignatures.PathStartsWithDirectory(modPath, pfx86)
                        || (fiveMRoots.Any(prefix => CheatSignatures.PathStartsWithDirectory(modPath, prefix))
                            && !CheatSignatures.FiveMProxyDllNames.Contains(modName)))
                    {
                        continue;
                    }

                    if (rockstarLibraries.Contains(modName)
                        && modPath.IndexOf("Grand Theft Auto V", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        continue;
                    }

                    if (!IsModuleTrustedCached(modPath))
                    {
                        var hardMarker = UnknownExeMonitor.ContainsHardCheatMarker(modPath);
                        // Recomputed here to tell a wrapper placed inside an install root (a
                        // warning) apart from a DLL elsewhere (a [REVIEW] failure).
                        var installedSiblingGraphicsMod = fiveMRoots.Any(prefix => CheatSignatures.PathStartsWithDirectory(modPath, prefix));
                        // A hard cheat marker always produces a plain failure, wherever the file
                        // sits.
                        if (hardMarker)
                        {
                            reasons.Add($"Unsigned/untrusted module in {proc.ProcessName}: {modName} ({modPath})");
                        }
                        else if (installedSiblingGraphicsMod && !CheatSignatures.IsInHotFolder(modPath))
                        {
                            overlayNotices.Add($"Custom graphics wrapper in FiveM.app: {modName} ({modPath})");
                        }
                        else
                        {
                            reasons.Add($"[REVIEW] Unsigned/untrusted module in {proc.ProcessName}: {modName} ({modPath})");
                        }
                    }
                }

                if (proc.ProcessName.Contains("GTAProcess", StringComparison.OrdinalIgnoreCase))
                {
                    // The result counts memory regions, not distinct images, and is zero when the
                    // process cannot be opened.
                    var suspiciousPeRegions = ScanForManualMappedPe(proc.Id);
                    if (suspiciousPeRegions > 0)
                    {
                        reasons.Add($"Manual-mapped PE detected in {proc.ProcessName} memory ({suspiciousPeRegions} region(s))");
                    }

                    var suspiciousThreadCount = SelvoNexBridge.CountSuspiciousThreads(proc.Id);
                    if (suspiciousThreadCount > 0)
                    {
                        reasons.Add($"Manual-mapped executable thread(s) in {proc.ProcessName} ({suspiciousThreadCount})");
                    }

                    // Called without a findings list, so only reason strings are added here.
                    CollectFiveMHandleHoldersForPid(proc.Id, proc.ProcessName, reasons);
                }
            }
            catch
            {
                // Insufficient access
            }
            finally
            {
                proc.Dispose();
            }
        }

        if (reasons.Count > 0)
        {
            // The count covers every reason, including [REVIEW], memory and handle-holder entries.
            return new CheckOutcome(CheckSeverity.Fail, $"{reasons.Count} suspicious injected DLL(s)", reasons);
        }

        if (overlayNotices.Count > 0)
        {
            return new CheckOutcome(CheckSeverity.Warning, $"{overlayNotices.Count} graphics mod notice(s)", overlayNotices);
        }

        return new CheckOutcome(CheckSeverity.Pass, fiveMProcesses.Count > 0 ? "FiveM modules & memory verified" : "No unauthorized injection", null);
    }, ct);

    /// <summary>
    /// Scans every committed, executable MEM_PRIVATE region of the GTA process for PE headers
    /// (MZ + PE\0\0) — i.e. images that were mapped into memory without being backed by a file.
    /// </summary>
    private static int ScanForManualMappedPe(int pid)
    {
        // Needs query and read rights; if opening fails the scan reports 0 instead of an error.
        var hProcess = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_INFORMATION | NativeMethods.PROCESS_VM_READ, false, pid);
        if (hProcess == IntPtr.Zero)
        {
            return 0;
        }

        var suspiciousRegions = 0;
        try
        {
            long address = 0;
            // 512 bytes cover the DOS header and, given the offset cap below, the 4-byte PE
            // signature.
            var headerBuffer = new byte[512];
            var memInfoSize = Marshal.SizeOf<NativeMethods.MEMORY_BASIC_INFORMATION>();
            var regionsVisited = 0;
            // Walks the address space from 0 up to 0x7FFFFFFFFFFF, each step advancing by the
            // region size VirtualQueryEx reports.
            while (address < 0x7FFFFFFFFFFFL)
            {
                // On every 256th region (low 8 bits zero) the thread gives up the rest of its time
                // slice.
                if ((++regionsVisited & 0xFF) == 0)
                {
                    Thread.Sleep(0);
                }

                // A zero return means there are no more regions or the query failed; either ends
                // the walk.
                if (NativeMethods.VirtualQueryEx(hProcess, new IntPtr(address), out var memInfo, (UIntPtr)memInfoSize) == UIntPtr.Zero)
                {
                    break;
                }

                var regionSize = memInfo.RegionSize.ToInt64();
                if (regionSize <= 0)
                {
                    break;
                }

                var isCommittedPrivateExecutable = memInfo.State == NativeMethods.MEM_COMMIT
                                                   && memInfo.Type == NativeMethods.MEM_PRIVATE
                                                   && (memInfo.Protect & 0xF0) != 0; // any execute bit
                // Regions smaller than one 4 KiB page or larger than 64 MiB are skipped without
                // being read.
                if (isCommittedPrivateExecutable && regionSize >= 0x1000 && regionSize <= 64L * 1024 * 1024)
                {
                    // At least 128 bytes must have been read, and the region must begin with MZ.
                    if (NativeMethods.ReadProcessMemory(hProcess, memInfo.BaseAddress, headerBuffer, headerBuffer.Length, out var bytesRead)
                        && bytesRead.ToInt32() >= 128
                        && headerBuffer[0] == (byte)'M'
                        && headerBuffer[1] == (byte)'Z')
                    {
                        // Offset 0x3C of the DOS header holds the PE header offset. Capping it at
                        // 400 keeps peOffset + 3 (at most 403) inside the 512-byte buffer, so a
                        // value of 240 checks bytes 240 to 243 for 'P', 'E', 0, 0.
                        var peOffset = BitConverter.ToInt32(headerBuffer, 0x3C);
                        if (peOffset > 0 && peOffset <= 400
                            && headerBuffer[peOffset] == (byte)'P'
                            && headerBuffer[peOffset + 1] == (byte)'E'
                            && headerBuffer[peOffset + 2] == 0
                            && headerBuffer[peOffset + 3] == 0)
                        {
                            suspiciousRegions++;
                        }
                    }
                }

                // The walk stops if the next address does not move forward, which prevents an
                // endless loop on a wrapped or zero-progress result.
                var nextAddress = memInfo.BaseAddress.ToInt64() + regionSize;
                if (nextAddress <= address)
                {
                    break;
                }
                address = nextAddress;
            }
        }
        catch
        {
            // Best effort — continue
        }
        finally
        {
            // The handle is closed on every path, including after an exception.
            NativeMethods.CloseHandle(hProcess);
        }

        return suspiciousRegions;
    }
}
