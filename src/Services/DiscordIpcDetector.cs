/*
 * Finds Discord accounts signed in on this machine through the local Discord IPC named pipes. It
 * tries slots discord-ipc-0 to discord-ipc-9, sends a version-1 handshake carrying the client ID,
 * and reads the user from the reply. Each slot has its own short deadline, and a slot that is
 * missing, slow or answers unexpectedly adds nothing. Results keep slot order and are
 * de-duplicated by ID, so the lowest slot reporting an account wins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace FiveMLauncherAC.Services;

// Local Discord info extracted from any running Discord IPC pipe.
public sealed record LocalDiscordUser(string Id, string Username, string DisplayName, string AvatarUrl);

// Detects logged-in Discord account by talking to the local Discord client over its
// IPC named pipe (\\.\pipe\discord-ipc-N). Only the HANDSHAKE is sent; the authenticated
// user identity is read from the handshake response (data.user).
public static class DiscordIpcDetector
{
    public static async Task<List<LocalDiscordUser>> DetectRunningDiscordUsersAsync(string clientId, CancellationToken ct)
    {
        var results = new List<LocalDiscordUser>();
        var seenIds = new HashSet<string>(StringComparer.Ordinal);

        // Without a client ID no pipe is opened and the list is empty.
        if (string.IsNullOrWhiteSpace(clientId))
            return results;

        // Ten slots, 0 through 9 inclusive, are probed one after another.
        for (int slot = 0; slot <= 9; slot++)
        {
            // Cancellation stops the scan but still returns the users already found.
            if (ct.IsCancellationRequested) break;
            var pipeName = $"discord-ipc-{slot}";
            try
            {
                var user = await TryQueryPipeSlotAsync(pipeName, clientId, ct);
                // HashSet.Add returns false for an ID already seen, so a second pipe for the same
                // account is skipped.
                if (user is not null && seenIds.Add(user.Id))
                    results.Add(user);
            }
            catch
            {
                // Slot doesn't exist or Discord not running — try next.
            }
        }
        return results;
    }

    private static async Task<LocalDiscordUser?> TryQueryPipeSlotAsync(string pipeName, string clientId, CancellationToken ct)
    {
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);

        using var slotCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The connect, handshake write and reply reads must all finish within 700 ms for this
        // slot.
        slotCts.CancelAfter(700);

        // The connect itself waits at most 250 ms, so an absent slot fails quickly.
        await pipe.ConnectAsync(250, slotCts.Token);

        // Handshake v1: opcode 0 (Handshake), payload {"v":1,"client_id":"<clientId>"}
        var handshakeJson = JsonSerializer.Serialize(new { v = 1, client_id = clientId });
        var handshakePayload = Encoding.UTF8.GetBytes(handshakeJson);
        // The frame is a 4-byte opcode, a 4-byte payload length, then the JSON. For example, a
        // 40-byte payload gives a 48-byte frame with 40 in bytes 4 to 7, in the machine's byte
        // order from BitConverter.
        var frame = new byte[8 + handshakePayload.Length];
        BitConverter.GetBytes(0).CopyTo(frame, 0);                  // opcode 0 = Handshake
        BitConverter.GetBytes(handshakePayload.Length).CopyTo(frame, 4);
        Buffer.BlockCopy(handshakePayload, 0, frame, 8, handshakePayload.Length);
        await pipe.WriteAsync(frame, 0, frame.Length, slotCts.Token);
        await pipe.FlushAsync(slotCts.Token);

        // Read IPC frame response (8-byte header + JSON body)
        var header = new byte[8];
        if (!await ReadExactAsync(pipe, header, 8, slotCts.Token)) return null;
        var op = BitConverter.ToInt32(header, 0);
        var len = BitConverter.ToInt32(header, 4);
        // A reply length outside 1 to 131072 bytes is rejected before any buffer is allocated.
        if (len <= 0 || len > 128 * 1024) return null;

        var bodyBuf = new byte[len];
        if (!await ReadExactAsync(pipe, bodyBuf, len, slotCts.Token)) return null;

        // op 1 = Frame (handshake reply). Anything else — fail fast.
        if (op != 1) return null;

        using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(bodyBuf));
        var root = doc.RootElement;
        // Only replies carrying data.user yield an account.
        if (!root.TryGetProperty("data", out var dataEl) || !dataEl.TryGetProperty("user", out var userEl))
            return null;

        var id = userEl.TryGetProperty("id", out var idP) ? (idP.GetString() ?? "") : "";
        if (string.IsNullOrWhiteSpace(id)) return null;

        var un = userEl.TryGetProperty("username", out var unP) ? (unP.GetString() ?? "") : "";
        var dn = userEl.TryGetProperty("global_name", out var dnP) ? dnP.GetString() : null;
        var displayName = !string.IsNullOrWhiteSpace(dn) ? dn! : un;
        var av = userEl.TryGetProperty("avatar", out var avP) ? (avP.GetString() ?? "") : "";
        // The avatar URL is built from the user ID and avatar hash, escaped for the path; it is
        // empty when no avatar is set.
        var avatarUrl = !string.IsNullOrWhiteSpace(av)
            ? $"https://cdn.discordapp.com/avatars/{Uri.EscapeDataString(id)}/{Uri.EscapeDataString(av)}.png"
            : "";

        return new LocalDiscordUser(id, un, displayName, avatarUrl);
    }

    /// <summary>
    /// A pipe read may return fewer bytes than asked, so this loops until count bytes arrive. It
    /// returns false if the stream ends first.
    /// </summary>
    private static async Task<bool> ReadExactAsync(Stream stream, byte[] buffer, int count, CancellationToken ct)
    {
        var readBytes = 0;
        while (readBytes < count)
        {
            var r = await stream.ReadAsync(buffer, readBytes, count - readBytes, ct);
            if (r <= 0) return false;
            readBytes += r;
        }
        return true;
    }
}
