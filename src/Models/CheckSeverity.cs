namespace FiveMLauncherAC.Models;

/// <summary>
/// Pending and Running track progress. The shown checks return only Pass, Warning or Fail.
/// </summary>
public enum CheckSeverity
{
    Pending,
    Running,
    Pass,
    Warning,
    Fail,
}
