using System.Collections.Generic;

namespace FiveMLauncherAC.Models
{
    /// <summary>
    /// Status of a check: Pending / Running, then Pass (green) / Warning (amber) / Fail (red).
    /// </summary>
    public enum CheckSeverity
    {
        /// <summary>Never executed yet.</summary>
        Pending,

        /// <summary>Currently running.</summary>
        Running,

        /// <summary>Check passed.</summary>
        Pass,

        /// <summary>Check passed, but with something the user should know about.</summary>
        Warning,

        /// <summary>Check failed.</summary>
        Fail
    }

    /// <summary>
    /// The shape every check entry produces as its final answer.
    /// </summary>
    public sealed record CheckOutcome(
        CheckSeverity Severity,
        string Detail,
        IReadOnlyList<string>? Findings = null);
}
