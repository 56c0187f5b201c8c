/*
 * Compares each running process named like one of a few Windows system binaries with the folder
 * that binary belongs in. A process is accepted if its exe sits directly in that folder or carries
 * a valid signature whose CN/O names Microsoft. The rest become [REVIEW] entries: a process with a
 * titled main window fails the check, while a windowless one only raises a warning.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FiveMLauncherAC.Models;

namespace FiveMLauncherAC.Engine.Checks;

/// <summary>
/// Detects executables that carry the name of a Windows system binary (svchost / runtimebroker / …)
/// but run from outside the expected system folder without a trusted Microsoft signature.
/// Findings are returned on CheckOutcome.Findings.
/// </summary>
public sealed class DisguisedProcessCheck : IAntiCheatCheck
{
    /// <summary>
    /// Folders are relative to the root of the drive that holds the Windows folder, so with Windows
    /// on D: svchost is expected in D:\Windows\System32.
    /// </summary>
    private static readonly Dictionary<string, string> ExpectedSystemLocations = new(StringComparer.OrdinalIgnoreCase)
    {
        ["svchost"] = @"Windows\System32", ["runtimebroker"] = @"Windows\System32",
        ["taskhostw"] = @"Windows\System32", ["spoolsv"] = @"Windows\System32",
        ["dllhost"] = @"Windows\System32", ["conhost"] = @"Windows\System32",
        ["explorer"] = "Windows"
    };

    public string Key => "disguised_processes";
    public string DisplayName => "Disguised processes";

    public Task<CheckOutcome> ExecuteAsync(CancellationToken ct) => Task.Run(() =>
    {
        var findings = new List<string>();
        var warnings = new List<string>();
        var winFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        foreach (var proc in Process.GetProcesses())
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // The lookup uses the process name without extension, ignoring case, so every
                // other process is skipped before any module access.
                if (!ExpectedSystemLocations.TryGetValue(proc.ProcessName, out var requiredRelative))
                {
                    continue;
                }

                // MainModule throws for protected processes, and the catch below skips them
                // without reporting.
                var exePath = proc.MainModule?.FileName;
                if (string.IsNullOrEmpty(exePath))
                {
                    continue;
                }

                // Falls back to C:\ only when the Windows folder path has no root.
                var requiredAbsoluteDir = Path.Combine(Path.GetPathRoot(winFolder) ?? @"C:\", requiredRelative);
                // Running from the expected folder itself (not a subfolder of it) or carrying a
                // valid Microsoft signature clears the process. Either one is enough.
                if (string.Equals(Path.GetDirectoryName(Path.GetFullPath(exePath)), requiredAbsoluteDir, StringComparison.OrdinalIgnoreCase)
                    || (NativeMethods.HasValidAuthenticodeSignature(exePath, out var signerSubject)
                        && CheatSignatures.IsSignedByTrustedEntity(signerSubject, new[] { "microsoft", "microsoft windows" })))
                {
                    continue;
                }

                if (proc.MainWindowHandle != IntPtr.Zero && !string.IsNullOrWhiteSpace(proc.MainWindowTitle))
                {
                    findings.Add($"[REVIEW] Disguised app window ({proc.ProcessName}): \"{proc.MainWindowTitle}\" at {exePath}");
                }
                else
                {
                    warnings.Add($"[REVIEW] Suspicious background {proc.ProcessName} (no window) at {exePath}");
                }
            }
            catch
            {
                // Restricted/protected processes can't always report MainModule
            }
            finally
            {
                proc.Dispose();
            }
        }

        if (findings.Count > 0)
        {
            // On failure the warnings are appended after the window findings, so both kinds appear
            // in the result.
            var all = findings.Concat(warnings).ToList();
            return new CheckOutcome(CheckSeverity.Fail, $"{findings.Count} disguised app window(s)", all);
        }

        if (warnings.Count > 0)
        {
            return new CheckOutcome(CheckSeverity.Warning, $"{warnings.Count} suspicious background process(es)", warnings);
        }

        return new CheckOutcome(CheckSeverity.Pass, "System process paths verified", null);
    }, ct);
}
