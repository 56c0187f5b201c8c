using System;
using System.Collections.Generic;

namespace FiveMLauncherAC.Models
{
    /// <summary>
    /// Top-level result of a full-disk scan.
    /// </summary>
    public sealed class FullScanReport
    {
        /// <summary>True when the scan passed.</summary>
        public bool Passed { get; init; }

        /// <summary>Elapsed wall-clock time of the scan.</summary>
        public TimeSpan Duration { get; set; }

        /// <summary>Entries flagged as failures.</summary>
        public List<string> Failures { get; } = new();

        /// <summary>Entries flagged as warnings.</summary>
        public List<string> Warnings { get; } = new();
    }
}
