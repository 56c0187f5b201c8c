/*
 * Three system checks each run on a thread-pool task and turn the findings they collect into a
 * CheckOutcome. A non-empty finding list gives Fail or Warning with those findings, and an empty
 * one gives Pass with null details. WindowsFilesCheck inspects four System32 binaries, and
 * AntivirusCheck reads the Defender real-time protection registry value. SpoofedPcieCheck scans
 * the descriptors of PCI devices in the registry for known DMA hardware names.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;

namespace FiveMLauncherAC.Engine.Checks;

public sealed class WindowsFilesCheck : IAntiCheatCheck
{
    public string Key => "windows_files";
    public string DisplayName => "Windows files";

    public Task<Models.CheckOutcome> ExecuteAsync(CancellationToken ct)
    {
        // Passing ct lets the task be cancelled before it starts, and ThrowIfCancellationRequested
        // stops it between files.
        return Task.Run(async () =>
        {
            var findings = new List<string>();

            string system32 = Environment.GetFolderPath(Environment.SpecialFolder.System);
            string[] coreSystemFiles = ["kernel32.dll", "ntdll.dll", "user32.dll", "ws2_32.dll"];

            foreach (var file in coreSystemFiles)
            {
                ct.ThrowIfCancellationRequested();
                string path = Path.Combine(system32, file);
                // A binary is flagged only when its signature check fails and it is also missing
                // or smaller than 10,000 bytes, so an unsigned but full-size file passes.
                if (!NativeMethods.HasValidAuthenticodeSignature(path, out _))
                {
                    if (!File.Exists(path) || new FileInfo(path).Length < 10000)
                    {
                        findings.Add($"Corrupted core binary: {file}");
                    }
                }
            }

            return findings.Count > 0
                ? new Models.CheckOutcome(Models.CheckSeverity.Fail, "Core Windows binary tampered", findings)
                : new Models.CheckOutcome(Models.CheckSeverity.Pass, "Core Windows binaries intact", null);
        }, ct);
    }
}

public sealed class AntivirusCheck : IAntiCheatCheck
{
    public string Key => "antivirus";
    public string DisplayName => "Antivirus status";

    public Task<Models.CheckOutcome> ExecuteAsync(CancellationToken ct)
    {
        return Task.Run(async () =>
        {
            var findings = new List<string>();
            try
            {
                using var regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows Defender\Real-Time Protection");
                if (regKey != null)
                {
                    // A missing value counts as 0, and only exactly 1 is reported. A registry or
                    // conversion error leaves the findings empty, which gives Pass with a Warning
                    // only for the disabled case.
                    int disabled = Convert.ToInt32(regKey.GetValue("DisableRealtimeMonitoring") ?? 0);
                    if (disabled == 1)
                    {
                        findings.Add("Windows Defender Real-Time Protection is off");
                    }
                }
            }
            catch { }

            return findings.Count > 0
                ? new Models.CheckOutcome(Models.CheckSeverity.Warning, "Real-time protection off", findings)
                : new Models.CheckOutcome(Models.CheckSeverity.Pass, "Security protection active", null);
        }, ct);
    }
}

public sealed class SpoofedPcieCheck : IAntiCheatCheck
{
    /// <summary>
    /// Each marker is matched case-insensitively as a substring of the combined DeviceDesc and
    /// FriendlyName text.
    /// </summary>
    private static readonly string[] SuspiciousPcieMarkers =
    [
        "pcileech",
        "screamer",
        "captaindma",
        "fpga dma"
    ];

    public string Key => "spoofed_pcie";
    public string DisplayName => "Spoofed PCIe devices";

    public Task<Models.CheckOutcome> ExecuteAsync(CancellationToken ct)
    {
        return Task.Run(async () =>
        {
            var suspicious = new List<string>();

            try
            {
                // Walks PCI\<device id>\<instance id> subkeys two levels deep.
                using var pciKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\PCI");
                if (pciKey != null)
                {
                    foreach (var deviceId in pciKey.GetSubKeyNames())
                    {
                        ct.ThrowIfCancellationRequested();
                        using var subKey = pciKey.OpenSubKey(deviceId);
                        if (subKey == null) continue;

                        foreach (var instanceId in subKey.GetSubKeyNames())
                        {
                            using var instanceKey = subKey.OpenSubKey(instanceId);
                            // A null key or value interpolates as empty, so desc can be a single
                            // space that matches no marker.
                            string desc = $"{instanceKey?.GetValue("DeviceDesc")} {instanceKey?.GetValue("FriendlyName")}";
                            foreach (var marker in SuspiciousPcieMarkers)
                            {
                                // One finding is added for each matching marker, so a descriptor
                                // containing two markers is listed twice.
                                if (desc.Contains(marker, StringComparison.OrdinalIgnoreCase))
                                {
                                    suspicious.Add($"Suspicious PCIe device descriptor: {desc}");
                                }
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { }

            return suspicious.Count > 0
                ? new Models.CheckOutcome(Models.CheckSeverity.Fail, "Suspicious PCIe DMA descriptor", suspicious)
                : new Models.CheckOutcome(Models.CheckSeverity.Pass, "PCIe device descriptors valid", null);
        }, ct);
    }
}
