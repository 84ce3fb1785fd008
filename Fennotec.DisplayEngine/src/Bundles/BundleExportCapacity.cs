using System.Collections.Generic;

namespace Fennotec.DisplayEngine.Bundles;

/// <summary>Whether a planned export fits its destination, with the notice to show.</summary>
public sealed class ExportCapacityAssessment
{
    internal ExportCapacityAssessment(ExportCapacitySeverity severity, IReadOnlyList<string> messages)
    {
        Severity = severity;
        Messages = messages;
    }

    public ExportCapacitySeverity Severity { get; }

    /// <summary>One sentence per finding, most serious first.</summary>
    public IReadOnlyList<string> Messages { get; }

    /// <summary>The notice text: every message, in order.</summary>
    public string Text => string.Join(" ", Messages);

    public bool CanExport => Severity != ExportCapacitySeverity.Blocked;
}

/// <summary>Checks a size estimate against a destination before the write starts.</summary>
public static class BundleExportCapacity
{
    /// <summary>
    /// A missing or unwritable folder, or too little free space (with the estimate's 15 % headroom),
    /// blocks. A FAT32 drive that may get a video over its 4 GB file limit, and a selection above the
    /// recommended item count, only warn, unless <paramref name="treatWarningsAsBlocking"/>.
    /// </summary>
    public static ExportCapacityAssessment Evaluate(BundleSizeEstimate estimate, BundleDestinationInfo destination, bool treatWarningsAsBlocking)
    {
        var blocked = new List<string>();
        var warnings = new List<string>();

        if (!destination.Exists)
            blocked.Add("That folder can't be found. Choose another destination.");
        else if (!destination.IsWritable)
            blocked.Add("That folder can't be written to. Choose another destination.");
        else if (!destination.CanHold(estimate))
            blocked.Add($"There isn't enough room: this needs about {FormatBytes(estimate.RecommendedFreeSpaceBytes)} " +
                        $"and {FormatBytes(destination.AvailableFreeBytes)} is free.");

        // A single file can only pass the limit when the videos together do.
        if (destination.MaxSingleFileBytes is long maxFile && estimate.VideoBytes > maxFile)
            warnings.Add("This drive can't hold a file over 4 GB, so a very long video may not copy.");

        if (estimate.ExceedsRecommendedItemCount)
            warnings.Add($"{estimate.ItemCount:N0} items may play slowly. A smaller selection plays more smoothly.");

        var severity = blocked.Count > 0 || (treatWarningsAsBlocking && warnings.Count > 0)
            ? ExportCapacitySeverity.Blocked
            : warnings.Count > 0 ? ExportCapacitySeverity.Warning : ExportCapacitySeverity.Ok;
        blocked.AddRange(warnings);
        return new ExportCapacityAssessment(severity, blocked);
    }

    /// <summary>A size in binary units, e.g. "512 bytes", "3.4 MB", "1.2 GB".</summary>
    public static string FormatBytes(long bytes)
    {
        if (bytes < 1024)
            return $"{bytes:N0} bytes";

        string[] units = { "KB", "MB", "GB", "TB" };
        double value = bytes;
        var unit = -1;
        do
        {
            value /= 1024;
            unit++;
        }
        while (value >= 1024 && unit < units.Length - 1);

        return $"{value:0.#} {units[unit]}";
    }
}
