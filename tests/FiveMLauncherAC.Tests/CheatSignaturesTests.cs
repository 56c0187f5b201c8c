using System.Text;
using FiveMLauncherAC.Engine.Checks;

namespace FiveMLauncherAC.Tests;

public sealed class CheatSignaturesTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Theory]
    [InlineData("Skript.gg loader", "skript.gg", true)]
    [InlineData("skriptXgg", "skript.gg", false)] // '.' is literal
    [InlineData("AMD-Radeon", "amd", true)]       // '-' is a boundary
    [InlineData("amdx", "amd", false)]
    [InlineData("2amd", "amd", false)]
    [InlineData(null, "amd", false)]
    public void ContainsToken_IsWordBounded(string? input, string token, bool expected)
        => Assert.Equal(expected, CheatSignatures.ContainsToken(input, token));

    [Theory]
    [InlineData("/w/Windows/x.dll", "/w/Windows", true)]
    [InlineData("/W/WINDOWS/x.dll", "/w/windows/", true)]
    [InlineData("/w/WindowsApps/x.dll", "/w/Windows", false)]
    [InlineData(null, "/w", false)]
    [InlineData("/w/x.dll", " ", false)]
    [InlineData("/w/a\0b.dll", "/w", false)] // malformed path
    public void PathStartsWithDirectory_StopsAtFolderBoundary(string? file, string? dir, bool expected)
        => Assert.Equal(expected, CheatSignatures.PathStartsWithDirectory(file, dir));

    [Theory]
    [InlineData("CN=NVIDIA Corporation, O=NVIDIA Corporation, C=US", true)]
    [InlineData("CN=camd", false)]
    [InlineData("CN=Evil, OU=Microsoft", false)] // only CN and O count
    [InlineData("CN=Discord Inc,, ==", true)]    // unparseable: CN/O read by the fallback
    [InlineData("garbage", false)]
    [InlineData(null, false)]
    public void IsSignedByTrustedEntity_MatchesCnOrO(string? subject, bool expected)
        => Assert.Equal(expected, CheatSignatures.IsSignedByTrustedEntity(subject, CheatSignatures.TrustedOverlaySigners));

    [Theory]
    [InlineData("C:/Users/A/DOWNLOADS/ReShade64.dll", true)]
    [InlineData(@"C:\Games\GTA\ReShade64.dll", false)]
    [InlineData(null, false)]
    public void IsInHotFolder(string? path, bool expected)
        => Assert.Equal(expected, CheatSignatures.IsInHotFolder(path!));

    [Theory]
    [InlineData("abc", 0L, "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad")]
    [InlineData("abc", 80L * 1024 * 1024 + 1, "")]
    [InlineData(null, 0L, "")] // no file
    public void ComputeFileSha256Safe(string? content, long length, string expected)
    {
        var path = Path.Combine(_dir, "dxgi.dll");
        if (content != null)
        {
            using var fs = File.Create(path);
            fs.Write(Encoding.ASCII.GetBytes(content));
            if (length > 0) fs.SetLength(length);
        }
        Assert.Equal(expected, CheatSignatures.ComputeFileSha256Safe(path));
        Assert.False(CheatSignatures.IsWhitelistedReShadeDll(path));
    }

    // The addon path needs no version metadata: a ReShade.ini beside it stands in for it.
    [Theory]
    [InlineData("mods", "effects.addon64", 4096, true, true, "", "ReShade")]
    [InlineData("mods", "effects.addon64", 4096, true, false, "", null)]
    [InlineData("mods", "effects.addon64", 4096, false, true, "", null)]  // no MZ header
    [InlineData("mods", "effects.addon64", 4095, true, true, "", null)]   // under 4 KiB
    [InlineData("mods", "effects.addon64", 4096, true, true, "Susano", null)]
    [InlineData("Downloads", "effects.addon64", 4096, true, true, "", null)]
    [InlineData("mods", "effects.txt", 4096, true, true, "", null)]
    [InlineData("mods", "effects.addon64", 0, true, true, "", null)]      // no file
    public void IsKnownGraphicsModFile(string folder, string name, int size, bool mz, bool ini, string marker, string? label)
    {
        var dir = Directory.CreateDirectory(Path.Combine(_dir, folder)).FullName;
        if (ini) File.WriteAllText(Path.Combine(dir, "ReShade.ini"), "");
        var path = Path.Combine(dir, name);
        if (size > 0)
        {
            var bytes = new byte[size];
            if (mz) "MZ"u8.CopyTo(bytes);
            Encoding.ASCII.GetBytes(marker).CopyTo(bytes, 100);
            File.WriteAllBytes(path, bytes);
        }
        Assert.Equal(label != null, CheatSignatures.IsKnownGraphicsModFile(path, out var got));
        Assert.Equal(label ?? "", got);
    }
}
