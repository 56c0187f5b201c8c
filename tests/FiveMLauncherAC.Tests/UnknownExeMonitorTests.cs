using System.Text;
using FiveMLauncherAC.Services;

namespace FiveMLauncherAC.Tests;

public sealed class UnknownExeMonitorTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Theory]
    [InlineData("loader susano v2", false, 0, 0L, true)]
    [InlineData("Susano", true, 0, 0L, true)]                       // UTF-16 at an even offset
    [InlineData("Susano", true, 1, 0L, false)]                      // UTF-16 at an odd offset
    [InlineData("kdmapper", false, 0, 0L, false)]                   // conditional, not hard
    [InlineData("", false, 0, 0L, false)]                           // empty file
    [InlineData("redENGINE", false, 0, 64L * 1024 * 1024 + 1, false)] // over 64 MiB
    [InlineData(null, false, 0, 0L, false)]                         // no file
    public void ContainsHardCheatMarker(string? text, bool wide, int offset, long length, bool expected)
    {
        var path = Path.Combine(_dir, "x.exe");
        if (text != null)
        {
            using var fs = File.Create(path);
            fs.Write(new byte[offset]);
            fs.Write((wide ? Encoding.Unicode : Encoding.ASCII).GetBytes(text));
            if (length > 0) fs.SetLength(length);
        }
        Assert.Equal(expected, UnknownExeMonitor.ContainsHardCheatMarker(path));
    }

    [Theory]
    [InlineData(@"C:\Users\a\Downloads\GameSetup.exe", "GameSetup", true)]
    [InlineData(@"C:\Users\a\Downloads\x.exe", "MsiInstaller", true)]
    [InlineData(@"C:\Program Files\x\unins000.exe", "unins000", true)]
    [InlineData(@"C:\Users\a\Desktop\x.exe", "CheatUpdater", true)] // any name containing "update"
    [InlineData(@"C:\Users\a\AppData\Local\Temp\is-AB12.tmp\x.tmp", "x", true)]
    [InlineData(@"C:\Users\a\Downloads\loader.exe", "loader", false)]
    public void IsBenignTempInstaller(string path, string procName, bool expected)
        => Assert.Equal(expected, UnknownExeMonitor.IsBenignTempInstaller(path, procName));

    // The removable-drive part asks the OS for a drive type and is left to Windows.
    [Theory]
    [InlineData(@"D:\Games\Temp\x.exe", true)]
    [InlineData(@"C:\Users\a\downloads\x.exe", true)]
    [InlineData(@"C:\Users\a\Desktop\x.exe", true)]
    [InlineData(@"C:\Games\TempFiles\x.exe", false)]
    public void IsTempDownloadsDesktopOrRemovable(string path, bool expected)
        => Assert.Equal(expected, UnknownExeMonitor.IsTempDownloadsDesktopOrRemovable(path));

    // The Windows, WindowsApps and Defender folders resolve only on Windows. A relative path is
    // taken from LocalApplicationData; "<self>" is this process's folder.
    [Theory]
    [InlineData(null, "anything", true)]                     // this process's own file
    [InlineData("FiveM/FiveM.app/a\0b.exe", "FiveM_b3095_GTAProcess", false)] // bad path
    [InlineData("FiveM/FiveM.app/x.exe", "FiveM_b3095_GTAProcess", true)]
    [InlineData("/g/x.exe", "FiveM_b3095_GTAProcess", false)] // the name alone, from any folder
    [InlineData("<self>/x.exe", "bunnylauncher", true)]
    [InlineData("/g/x.exe", "bunnylauncher", false)]
    [InlineData("<self>/x.exe", "BunnyLauncher2", false)]
    public void IsSelfOrTrustedSystemPath(string? path, string procName, bool expected)
    {
        path = path?.Replace("<self>", Path.GetDirectoryName(Environment.ProcessPath));
        path = path == null ? Environment.ProcessPath! : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), path);
        Assert.Equal(expected, UnknownExeMonitor.IsSelfOrTrustedSystemPath(path, procName));
    }
}
