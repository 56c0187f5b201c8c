/*
 * Plays short synthesized interface tones. Each sound is a 16-bit mono PCM WAV built once in
 * memory from a list of notes. The Play methods check their enabled switch and hand the bytes to a
 * background task that plays them synchronously, so callers never wait and playback errors are
 * swallowed.
 */
using System.IO;
using System.Media;

namespace FiveMLauncherAC.Services;

public static class UiSoundService
{
    /// <summary>
    /// Each tuple holds the frequency in hertz, the length in milliseconds, and the volume as a
    /// fraction of full scale.
    /// </summary>
    private static readonly byte[] _clickWav = BuildToneWav(new[] { (880.0, 28, 0.08) });
    private static readonly byte[] _successWav = BuildToneWav(new[] { (587.33, 65, 0.09), (880.0, 110, 0.1) });
    private static readonly byte[] _alertWav = BuildToneWav(new[] { (440.0, 90, 0.11), (349.23, 140, 0.11) });

    public static void PlayClick(bool enabled) => PlayAsync(enabled, _clickWav);
    public static void PlaySuccess(bool enabled) => PlayAsync(enabled, _successWav);
    public static void PlayAlert(bool enabled) => PlayAsync(enabled, _alertWav);

    private static void PlayAsync(bool enabled, byte[] wavBytes)
    {
        if (!enabled)
            return;

        // Playback runs on a pool task, and each call uses its own read-only stream, so sounds can
        // overlap without sharing a position.
        Task.Run(() =>
        {
            try
            {
                using var ms = new MemoryStream(wavBytes, writable: false);
                using var player = new SoundPlayer(ms);
                player.PlaySync();
            }
            catch { }
        });
    }

    private static byte[] BuildToneWav((double hz, int ms, double vol)[] notes)
    {
        const int sampleRate = 22050;
        int totalSamples = 0;

        foreach (var (_, ms, _) in notes)
            totalSamples += sampleRate * ms / 1000;

        // Two bytes per 16-bit sample.
        var samples = new byte[totalSamples * 2];
        int idx = 0;

        foreach (var (hz, ms, vol) in notes)
        {
            int n = sampleRate * ms / 1000;
            for (int i = 0; i < n; i++)
            {
                double t = (double)i / sampleRate;
                // The half-sine envelope rises from 0 to 1 and back to 0, softening note edges.
                // Math.Max stops n = 1 from dividing by zero.
                double env = Math.Sin(Math.PI * i / Math.Max(1, n - 1));
                short v = (short)(Math.Sin(2 * Math.PI * hz * t) * env * vol * short.MaxValue);
                // Low byte first, because WAV PCM data is little-endian.
                samples[idx++] = (byte)(v & 0xFF);
                samples[idx++] = (byte)((v >> 8) & 0xFF);
            }
        }

        using var mem = new MemoryStream(44 + samples.Length);
        using var bw = new BinaryWriter(mem);

        bw.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF size excludes its first 8 bytes: the remaining 36 header bytes plus the data.
        bw.Write(36 + samples.Length);
        bw.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
        bw.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
        bw.Write(16);
        bw.Write((short)1);
        bw.Write((short)1);
        bw.Write(sampleRate);
        // Byte rate equals the sample rate times 2 bytes per frame. A block align of 2 and 16 bits
        // per sample follow.
        bw.Write(sampleRate * 2);
        bw.Write((short)2);
        bw.Write((short)16);
        bw.Write(System.Text.Encoding.ASCII.GetBytes("data"));
        bw.Write(samples.Length);
        bw.Write(samples);

        return mem.ToArray();
    }
}
