using FiveMLauncherAC.Engine.Checks;
using FiveMLauncherAC.Models;

namespace FiveMLauncherAC.Tests;

public sealed class HomebrewChecksTests
{
    // The Windows folder is empty on Linux, so the check reads System32/Tasks below the current one.
    [Theory]
    [InlineData(@"C:\Users\a\AppData\Local\Temp\loader.exe", CheckSeverity.Warning)]
    [InlineData(@"C:\Users\a\AppData\Local\Temp\Microsoft\updater.exe", CheckSeverity.Pass)] // names Microsoft
    public async Task HiddenTasks_TempCommandIsReportedDespiteTheSchemaNamespace(string command, CheckSeverity expected)
    {
        // A unique name keeps runs apart, and the file is deleted in finally.
        var file = Path.Combine(Directory.CreateDirectory(Path.Combine("System32", "Tasks")).FullName, Guid.NewGuid().ToString("N"));
        try
        {
            // Every task file carries the Microsoft schema namespace. Only a command under a
            // Microsoft folder may pass; that namespace alone must not.
            File.WriteAllText(file, "<?xml version=\"1.0\"?>\n<Task xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">" +
                $"<Actions><Exec><Command>{command}</Command></Exec></Actions></Task>");
            Assert.Equal(expected, (await new HiddenTasksCheck().ExecuteAsync(CancellationToken.None)).Severity);
        }
        finally
        {
            File.Delete(file);
        }
    }
}
