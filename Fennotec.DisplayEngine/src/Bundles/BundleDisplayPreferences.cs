using System.Collections.Generic;
using Fennotec.DisplayEngine.Models;

namespace Fennotec.DisplayEngine.Bundles;

/// <summary>
/// Display <em>preferences</em>: what the author asked for, which the player treats as a default to
/// suggest and never a requirement.
/// </summary>
public sealed class BundleDisplayPreferences
{
    /// <summary>Null means "no preference".</summary>
    public int? PreferredScreenCount { get; set; }

    /// <summary>
    /// Each nullable preference uses null for "no preference", so false or zero is a real choice.
    /// </summary>
    public ControlScope? PreferredControlScope { get; set; }
    public SyncMode? PreferredSyncMode { get; set; }
    public double? PreferredPhaseDelaySeconds { get; set; }
    public bool? PreferDuplicateAvoidance { get; set; }

    /// <summary>The author's per-screen preference, matched to a device by ordinal not device name.</summary>
    public List<BundlePerScreenPreference> PreferredPerScreen { get; } = new();

    /// <summary>
    /// Returns the first matching entry when ordinals repeat; null when no entry names this ordinal.
    /// </summary>
    public BundlePerScreenPreference? ForScreenOrdinal(int ordinal)
    {
        foreach (var preference in PreferredPerScreen)
            if (preference.ScreenOrdinal == ordinal) return preference;

        // Another screen's entry is not this screen's preference.
        return null;
    }
}

public sealed class BundlePerScreenPreference
{
    public int ScreenOrdinal { get; set; }
    public SlideshowDisplayMode? PreferredMode { get; set; }
    public CollageLayout? PreferredCollageLayout { get; set; }
}
