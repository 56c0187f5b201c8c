using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace FiveMLauncherAC.Services;

public static class HwidService
{
    /// <summary>
    /// Lowercase hex SHA-256 over the MachineGuid and the board/system values under the BIOS key
    /// (the ones HwidSpoofCheck reads); missing values hash as empty text.
    /// </summary>
    public static string GetStableHwidHash()
    {
        using var cryptoKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        using var biosKey = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
        var parts = new[]
        {
            cryptoKey?.GetValue("MachineGuid")?.ToString(),
            biosKey?.GetValue("BaseBoardManufacturer")?.ToString(),
            biosKey?.GetValue("BaseBoardProduct")?.ToString(),
            biosKey?.GetValue("SystemManufacturer")?.ToString(),
            biosKey?.GetValue("SystemProductName")?.ToString()
        };
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", parts))));
    }
}
