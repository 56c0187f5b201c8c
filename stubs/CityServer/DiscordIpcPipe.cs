// Stands in for the local Discord client's IPC pipe (discord-ipc-0): answers the handshake frame
// (opcode, length, JSON) the way the launcher's DiscordIpcDetector reads it, presenting the
// settings' Discord user to the settings' client id.
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace CityServer;

public static class DiscordIpcPipe
{
    public static async Task ServeAsync(CitySettings settings, ILogger log, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream pipe;
            try { pipe = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous); }
            catch (Exception ex)
            {
                // Taken by a running Discord client, or not yet freed by the last instance.
                log.LogWarning("discord-ipc-0 is not available, retrying in 5 s: {Message}", ex.Message);
                try { await Task.Delay(5000, ct); } catch (OperationCanceledException) { return; }
                continue;
            }
            await using (pipe)
            {
                try
                {
                    await pipe.WaitForConnectionAsync(ct);
                    var header = new byte[8];
                    await pipe.ReadExactlyAsync(header, ct);
                    var body = new byte[BitConverter.ToInt32(header, 4)];
                    await pipe.ReadExactlyAsync(body, ct);
                    // Only a handshake (opcode 0) is answered.
                    if (BitConverter.ToInt32(header, 0) != 0) continue;

                    using var handshake = JsonDocument.Parse(body);
                    var clientId = handshake.RootElement.TryGetProperty("client_id", out var c) ? c.GetString() : null;
                    var u = settings.DiscordUser;
                    // As Discord does: opcode 1 READY with the user for a known client id, else
                    // opcode 2 (close) with an error.
                    object reply = clientId == settings.ClientId
                        ? new { cmd = "DISPATCH", evt = "READY", data = new { v = 1, user = new { id = u.Id, username = u.Username, discriminator = "0", global_name = u.GlobalName, avatar = u.Avatar } } }
                        : new { code = 4000, message = "Invalid Client ID" };
                    var json = JsonSerializer.SerializeToUtf8Bytes(reply);
                    var frame = new byte[8 + json.Length];
                    BitConverter.GetBytes(clientId == settings.ClientId ? 1 : 2).CopyTo(frame, 0);
                    BitConverter.GetBytes(json.Length).CopyTo(frame, 4);
                    json.CopyTo(frame, 8);
                    await pipe.WriteAsync(frame, ct);
                    await pipe.FlushAsync(ct);
                    // Closing before the client has read would drop the answer on Windows.
                    if (OperatingSystem.IsWindows()) pipe.WaitForPipeDrain();
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex)
                {
                    log.LogDebug("IPC client dropped: {Message}", ex.Message);
                }
            }
        }
    }
}
