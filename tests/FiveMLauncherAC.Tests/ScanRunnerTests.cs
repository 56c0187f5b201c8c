using FiveMLauncherAC.Engine;
using FiveMLauncherAC.Models;

namespace FiveMLauncherAC.Tests;

public class ScanRunnerTests
{
    // Records synchronously; Progress<T> would post the values to the thread pool.
    private sealed class RecordingProgress : IProgress<double>
    {
        public List<double> Values { get; } = new();
        public void Report(double value) => Values.Add(value);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task FullScan_EndsEveryItemAndPassedFollowsFindings(bool blockOnWarnings)
    {
        var runner = new ScanRunner();
        var items = runner.CreateCheckItems();
        var progress = new RecordingProgress();

        var report = await runner.RunFullScanAsync(items, progress, blockOnWarnings, CancellationToken.None);

        // CreateCheckItems yields 15 items, and none may be left outside Pass, Warning or Fail.
        Assert.Equal(15, items.Count);
        Assert.All(items, i => Assert.Contains(i.Status, new[] { CheckSeverity.Pass, CheckSeverity.Warning, CheckSeverity.Fail }));
        // The last progress value reported is 100.
        Assert.Equal(100, progress.Values[^1]);
        // Passed means no failures and, when blockOnWarnings is set, no warnings either.
        Assert.Equal(report.Failures.Count == 0 && (!blockOnWarnings || report.Warnings.Count == 0), report.Passed);
    }

    [Fact]
    public async Task FullScan_CancelledToken_ThrowsOperationCanceled()
    {
        var runner = new ScanRunner();

        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException for the
        // already-cancelled token.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            runner.RunFullScanAsync(runner.CreateCheckItems(), new RecordingProgress(), false, new CancellationToken(true)));
    }
}
