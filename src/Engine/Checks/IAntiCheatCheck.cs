/*
 * Contract for one anti-cheat check: a stable key, a display name, and a cancellable asynchronous
 * outcome.
 */
using System.Threading;
using System.Threading.Tasks;

namespace FiveMLauncherAC.Engine.Checks;

public interface IAntiCheatCheck
{
    string Key { get; }
    string DisplayName { get; }
    Task<Models.CheckOutcome> ExecuteAsync(CancellationToken ct);
}
