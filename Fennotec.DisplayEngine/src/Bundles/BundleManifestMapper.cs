using Fennotec.DisplayEngine.Models;
using Fennotec.DisplayEngine.Services;

namespace Fennotec.DisplayEngine.Bundles;

/// <summary>
/// Maps the <c>bundle.json</c> content blocks (<c>playback</c>, <c>display</c>,
/// <c>branding</c>) between their on-disk shape (<see cref="BundleManifest"/> and
/// friends) and the strongly typed preference / model objects the app uses — and writes
/// that shape back out when a bundle is exported.
///
/// <para><b>The read direction is deliberately graceful — never strict, never clamping.</b>
/// An unrecognized enum-valued string is dropped back to the field's default with an
/// <c>unknown_enum_value_defaulted</c> report entry. Numeric values are passed through
/// unchanged.
/// </para>
///
/// <para>Control scopes are written with the manifest names <c>independent</c>
/// (<see cref="ControlScope.FocusedOnly"/>), <c>linked</c> (<see cref="ControlScope.All"/>)
/// and <c>mirrored</c> (<see cref="ControlScope.Mirrored"/>); flow weight modes use the
/// literals <c>proportional</c> and <c>weighted</c>.
/// </para>
/// </summary>
public static class BundleManifestMapper
{
    /// <summary>Manifest literal for <see cref="SlideshowDisplayMode.Standard"/>.</summary>
    public const string ModeStandard = "standard";

    /// <summary>Manifest literal for <see cref="SlideshowDisplayMode.Collage"/>.</summary>
    public const string ModeCollage = "collage";

    /// <summary>Manifest literal for <see cref="CollageLayout.Flow"/>.</summary>
    public const string LayoutFlow = "flow";

    /// <summary>Manifest literal for <see cref="CollageLayout.Scatter"/>.</summary>
    public const string LayoutScatter = "scatter";

    /// <summary>Manifest literal for <see cref="CollageLayout.Collage"/> (the "varied" grid).</summary>
    public const string LayoutVaried = "varied";

    /// <summary>Manifest literal for <see cref="BundleSort.Random"/>.</summary>
    public const string SortRandom = "random";

    /// <summary>Manifest literal for <see cref="BundleSort.Sequential"/>.</summary>
    public const string SortSequential = "sequential";

    /// <summary>Manifest literal for <see cref="BundleSort.Created"/>.</summary>
    public const string SortCreated = "created";

    /// <summary>Manifest literal for <see cref="BundleSort.Modified"/>.</summary>
    public const string SortModified = "modified";

    /// <summary>Manifest literal for <see cref="ImageScalingMode.FitToScreen"/>.</summary>
    public const string ScalingFit = "fit_to_screen";

    /// <summary>Manifest literal for <see cref="ImageScalingMode.FillScreen"/>.</summary>
    public const string ScalingFill = "fill_screen";

    /// <summary>Manifest literal for <see cref="ImageScalingMode.ActualSize"/>.</summary>
    public const string ScalingActual = "actual_size";

    /// <summary>Manifest literal for <see cref="BundleBackground.Black"/>.</summary>
    public const string BackgroundBlack = "black";

    /// <summary>Manifest literal for <see cref="BundleBackground.DarkGray"/>.</summary>
    public const string BackgroundDarkGray = "dark_gray";

    /// <summary>Manifest literal for <see cref="ImageFilter.None"/>.</summary>
    public const string FilterNone = "none";

    /// <summary>Manifest literal for <see cref="ImageFilter.BlackAndWhite"/>.</summary>
    public const string FilterBlackAndWhite = "black_and_white";

    /// <summary>Manifest literal for <see cref="ImageFilter.Sepia"/>.</summary>
    public const string FilterSepia = "sepia";

    /// <summary>Manifest literal for <see cref="ImageFilter.Vintage"/>.</summary>
    public const string FilterVintage = "vintage";

    /// <summary>Manifest literal for <see cref="FileDisplayFormat.FilenameOnly"/>.</summary>
    public const string DisplayFormatFilenameOnly = "filename_only";

    /// <summary>Manifest literal for <see cref="FileDisplayFormat.RelativePath"/>.</summary>
    public const string DisplayFormatRelativePath = "relative_path";

    /// <summary>Manifest literal for <see cref="FileDisplayFormat.AbsolutePath"/>.</summary>
    public const string DisplayFormatAbsolutePath = "absolute_path";

    /// <summary>Manifest literal for <see cref="FileDisplayFormat.ParentPlusFilename"/>.</summary>
    public const string DisplayFormatParentPlusFilename = "parent_plus_filename";

    /// <summary>Manifest literal for <see cref="MediaType.Image"/>.</summary>
    public const string MediaImage = "image";

    /// <summary>Manifest literal for <see cref="MediaType.Video"/>.</summary>
    public const string MediaVideo = "video";

    /// <summary>Manifest literal for <see cref="MediaType.LivePhoto"/>.</summary>
    public const string MediaLivePhoto = "live_photo";

    /// <summary>Manifest literal for <see cref="ControlScope.FocusedOnly"/>.</summary>
    public const string ScopeIndependent = "independent";

    /// <summary>Manifest literal for <see cref="ControlScope.All"/>.</summary>
    public const string ScopeLinked = "linked";

    /// <summary>Manifest literal for <see cref="ControlScope.Mirrored"/>.</summary>
    public const string ScopeMirrored = "mirrored";

    /// <summary>Manifest literal for <see cref="SyncMode.Synchronized"/>.</summary>
    public const string SyncSynchronized = "synchronized";

    /// <summary>Manifest literal for <see cref="SyncMode.Phased"/>.</summary>
    public const string SyncPhased = "phased";

    /// <summary>Manifest literal for <see cref="FlowOrientation.Vertical"/>.</summary>
    public const string OrientationVertical = "vertical";

    /// <summary>Manifest literal for <see cref="FlowOrientation.Horizontal"/>.</summary>
    public const string OrientationHorizontal = "horizontal";

    /// <summary>Manifest literal for <see cref="FlowWeightMode.Proportional"/>.</summary>
    public const string WeightProportional = "proportional";

    /// <summary>Manifest literal for <see cref="FlowWeightMode.Weighted"/>.</summary>
    public const string WeightWeighted = "weighted";

    /// <summary>Manifest literal for <see cref="OverlayCorner.TopLeft"/>.</summary>
    public const string CornerTopLeft = "top_left";

    /// <summary>Manifest literal for <see cref="OverlayCorner.TopRight"/>.</summary>
    public const string CornerTopRight = "top_right";

    /// <summary>Manifest literal for <see cref="OverlayCorner.BottomLeft"/>.</summary>
    public const string CornerBottomLeft = "bottom_left";

    /// <summary>Manifest literal for <see cref="OverlayCorner.BottomRight"/>.</summary>
    public const string CornerBottomRight = "bottom_right";

    /// <summary>
    /// Reads a manifest <c>playback</c> block into a typed
    /// <see cref="BundlePlaybackPreferences"/>. An unspecified (<see langword="null"/> on the
    /// wire) field keeps <see cref="BundlePlaybackPreferences"/>'s factory default; an
    /// unrecognized enum string is dropped back to that same default and reported once as
    /// <c>unknown_enum_value_defaulted</c>; no value is ever clamped here.
    /// </summary>
    public static BundlePlaybackPreferences ReadPlayback(BundlePlaybackJson? json, ICollection<BundleReport>? reports)
    {
        // A fresh preferences object supplies every default, so any field the manifest leaves out
        // keeps the factory value and is never reset to a zero or empty value.
        var prefs = new BundlePlaybackPreferences();
        // A missing playback block is not an error and produces no report; the caller gets plain
        // defaults.
        if (json is null)
        {
            return prefs;
        }

        // Each fallback literal passed to ParseEnum has to name the same member as the fallback
        // value, because the report text tells the user which literal was used.
        prefs.Mode = ParseEnum(
            json.Mode,
            "playback.mode",
            SlideshowDisplayMode.Standard,
            ModeStandard,
            reports,
            (ModeStandard, SlideshowDisplayMode.Standard),
            (ModeCollage, SlideshowDisplayMode.Collage));
        // The manifest literal "varied" maps to CollageLayout.Collage, not to a member named
        // Varied, and WritePlayback maps it back the same way so the round trip holds.
        prefs.CollageLayout = ParseEnum(
            json.CollageLayout,
            "playback.collage_layout",
            CollageLayout.Flow,
            LayoutFlow,
            reports,
            (LayoutFlow, CollageLayout.Flow),
            (LayoutScatter, CollageLayout.Scatter),
            (LayoutVaried, CollageLayout.Collage));

        // Numbers are copied as given, so zero, negative or very large intervals reach the
        // preferences unchanged; any range limits have to be enforced by whoever consumes them.
        if (json.IntervalSeconds.HasValue)
        {
            prefs.IntervalSeconds = json.IntervalSeconds.Value;
        }

        if (json.AutoAdvance.HasValue)
        {
            prefs.AutoAdvance = json.AutoAdvance.Value;
        }

        if (json.Loop.HasValue)
        {
            prefs.Loop = json.Loop.Value;
        }

        if (json.ReshuffleOnLoop.HasValue)
        {
            prefs.ReshuffleOnLoop = json.ReshuffleOnLoop.Value;
        }

        // Random is the fallback sort, so an unknown sort string turns a bundle into a shuffled
        // one and is reported.
        prefs.Sort = ParseEnum(
            json.Sort,
            "playback.sort",
            BundleSort.Random,
            SortRandom,
            reports,
            (SortRandom, BundleSort.Random),
            (SortSequential, BundleSort.Sequential),
            (SortCreated, BundleSort.Created),
            (SortModified, BundleSort.Modified));

        if (json.Crossfade.HasValue)
        {
            prefs.Crossfade = json.Crossfade.Value;
        }

        if (json.TransitionSeconds.HasValue)
        {
            prefs.TransitionSeconds = json.TransitionSeconds.Value;
        }

        prefs.ImageScaling = ParseEnum(
            json.ImageScaling,
            "playback.image_scaling",
            ImageScalingMode.FitToScreen,
            ScalingFit,
            reports,
            (ScalingFit, ImageScalingMode.FitToScreen),
            (ScalingFill, ImageScalingMode.FillScreen),
            (ScalingActual, ImageScalingMode.ActualSize));

        prefs.Background = ParseEnum(
            json.Background,
            "playback.background",
            BundleBackground.Black,
            BackgroundBlack,
            reports,
            (BackgroundBlack, BundleBackground.Black),
            (BackgroundDarkGray, BundleBackground.DarkGray));

        prefs.ImageFilter = ParseEnum(
            json.ImageFilter,
            "playback.image_filter",
            ImageFilter.None,
            FilterNone,
            reports,
            (FilterNone, ImageFilter.None),
            (FilterBlackAndWhite, ImageFilter.BlackAndWhite),
            (FilterSepia, ImageFilter.Sepia),
            (FilterVintage, ImageFilter.Vintage));

        if (json.ShowImageInfo.HasValue)
        {
            prefs.ShowImageInfo = json.ShowImageInfo.Value;
        }

        prefs.FileDisplayFormat = ParseEnum(
            json.FileDisplayFormat,
            "playback.file_display_format",
            FileDisplayFormat.FilenameOnly,
            DisplayFormatFilenameOnly,
            reports,
            (DisplayFormatFilenameOnly, FileDisplayFormat.FilenameOnly),
            (DisplayFormatRelativePath, FileDisplayFormat.RelativePath),
            (DisplayFormatAbsolutePath, FileDisplayFormat.AbsolutePath),
            (DisplayFormatParentPlusFilename, FileDisplayFormat.ParentPlusFilename));

        if (json.ShowProgress.HasValue)
        {
            prefs.ShowProgress = json.ShowProgress.Value;
        }

        // The seed is copied even when it is null and even when the sort is not random, so a stale
        // seed from the manifest is kept on read. On write it is dropped unless the sort is
        // Random.
        prefs.ShuffleSeed = json.ShuffleSeed;

        // Without a flow block, prefs.Flow keeps its own defaults. The same defaults also fill in
        // any flow field the block leaves out.
        if (json.Flow is { } flow)
        {
            // Fields are assigned on the existing Flow instance rather than a new one, so defaults
            // already on it survive for absent fields.
            var flowPrefs = prefs.Flow;
            flowPrefs.Orientation = ParseEnum(
                flow.Orientation,
                "playback.flow.orientation",
                FlowOrientation.Vertical,
                OrientationVertical,
                reports,
                (OrientationVertical, FlowOrientation.Vertical),
                (OrientationHorizontal, FlowOrientation.Horizontal));
            flowPrefs.WeightMode = ParseEnum(
                flow.WeightMode,
                "playback.flow.weight_mode",
                FlowWeightMode.Proportional,
                WeightProportional,
                reports,
                (WeightProportional, FlowWeightMode.Proportional),
                (WeightWeighted, FlowWeightMode.Weighted));
            if (flow.ColumnAdjustment.HasValue)
            {
                flowPrefs.ColumnAdjustment = flow.ColumnAdjustment.Value;
            }

            if (flow.InfiniteScroll.HasValue)
            {
                flowPrefs.InfiniteScroll = flow.InfiniteScroll.Value;
            }

            if (flow.BidirectionalScroll.HasValue)
            {
                flowPrefs.BidirectionalScroll = flow.BidirectionalScroll.Value;
            }

            if (flow.ScrollSpeed.HasValue)
            {
                flowPrefs.ScrollSpeed = flow.ScrollSpeed.Value;
            }

            if (flow.AutoCycleTiles.HasValue)
            {
                flowPrefs.AutoCycleTiles = flow.AutoCycleTiles.Value;
            }

            if (flow.TilesPerChange.HasValue)
            {
                flowPrefs.TilesPerChange = flow.TilesPerChange.Value;
            }

            if (flow.StaggerSwaps.HasValue)
            {
                flowPrefs.StaggerSwaps = flow.StaggerSwaps.Value;
            }
        }

        return prefs;
    }

    /// <summary>
    /// Reads a manifest <c>display</c> block into a typed <see cref="BundleDisplayPreferences"/>.
    /// A <see langword="null"/> block keeps <see cref="BundleDisplayPreferences"/>'s defaults;
    /// unrecognized string values fall back to the field's default and are reported.
    /// </summary>
    public static BundleDisplayPreferences ReadDisplay(BundleDisplayJson? json, ICollection<BundleReport>? reports)
    {
        // Unlike playback, the display hints below are nullable and copied directly, so null stays
        // null and means "no preference" rather than a default value.
        var prefs = new BundleDisplayPreferences();
        if (json is null)
        {
            return prefs;
        }

        prefs.PreferredScreenCount = json.PreferredScreenCount;
        prefs.PreferredPhaseDelaySeconds = json.PreferredPhaseDelaySeconds;
        prefs.PreferDuplicateAvoidance = json.PreferDuplicateAvoidance;

        // Scope and sync mode are parsed only when present, so a missing value stays unset instead
        // of becoming FocusedOnly or Synchronized. A present but unknown value still falls back
        // and is reported.
        if (json.PreferredControlScope is not null)
        {
            prefs.PreferredControlScope = ParseEnum(
                json.PreferredControlScope,
                "display.preferred_control_scope",
                ControlScope.FocusedOnly,
                ScopeIndependent,
                reports,
                (ScopeIndependent, ControlScope.FocusedOnly),
                (ScopeLinked, ControlScope.All),
                (ScopeMirrored, ControlScope.Mirrored));
        }

        if (json.PreferredSyncMode is not null)
        {
            prefs.PreferredSyncMode = ParseEnum(
                json.PreferredSyncMode,
                "display.preferred_sync_mode",
                SyncMode.Synchronized,
                SyncSynchronized,
                reports,
                (SyncSynchronized, SyncMode.Synchronized),
                (SyncPhased, SyncMode.Phased));
        }

        if (json.PreferredPerScreen is { } perScreen)
        {
            foreach (var entry in perScreen)
            {
                // Null array entries are skipped without a report, so the list written back can be
                // shorter than the one read.
                if (entry is null)
                {
                    continue;
                }

                // A missing ordinal becomes 0. Duplicate ordinals are not merged; every non-null
                // entry produces its own row in input order.
                var pref = new BundlePerScreenPreference
                {
                    ScreenOrdinal = entry.ScreenOrdinal ?? 0,
                };
                // The field path uses "[]" rather than the entry's index, so several bad entries
                // produce reports that cannot be told apart by path alone.
                if (entry.PreferredMode is not null)
                {
                    pref.PreferredMode = ParseEnum(
                        entry.PreferredMode,
                        "display.preferred_per_screen[].preferred_mode",
                        SlideshowDisplayMode.Standard,
                        ModeStandard,
                        reports,
                        (ModeStandard, SlideshowDisplayMode.Standard),
                        (ModeCollage, SlideshowDisplayMode.Collage));
                }

                if (entry.PreferredCollageLayout is not null)
                {
                    pref.PreferredCollageLayout = ParseEnum(
                        entry.PreferredCollageLayout,
                        "display.preferred_per_screen[].preferred_collage_layout",
                        CollageLayout.Flow,
                        LayoutFlow,
                        reports,
                        (LayoutFlow, CollageLayout.Flow),
                        (LayoutScatter, CollageLayout.Scatter),
                        (LayoutVaried, CollageLayout.Collage));
                }

                prefs.PreferredPerScreen.Add(pref);
            }
        }

        return prefs;
    }

    /// <summary>
    /// Reads a manifest <c>branding</c> block into a typed <see cref="BundleBranding"/>, or
    /// <see langword="null"/> when the block is absent. Blank display names and logo paths
    /// become <see langword="null"/>; missing overlay values fall back to a 6 % size,
    /// 0.6 opacity, 2 % margin and the bottom-right corner.
    /// </summary>
    public static BundleBranding? ReadBranding(BundleBrandingJson? json, ICollection<BundleReport>? reports)
    {
        // An absent branding block yields null, not an empty branding object, and callers have to
        // handle both cases.
        if (json is null)
        {
            return null;
        }

        // Whitespace-only names and logo paths count as absent so that blank text is never
        // rendered and no empty asset path is resolved.
        var branding = new BundleBranding
        {
            DisplayName = string.IsNullOrWhiteSpace(json.DisplayName) ? null : json.DisplayName,
            LogoAssetRelativePath = string.IsNullOrWhiteSpace(json.LogoAsset) ? null : json.LogoAsset,
            Holding = json.Holding ?? false,
        };

        if (json.Overlay is { } overlay)
        {
            // Overlay numbers are not clamped. For example, an opacity of 1.5 or a size of -3 is
            // carried through exactly as written.
            branding.Overlay = new BundleBrandOverlay
            {
                Enabled = overlay.Enabled ?? false,
                Corner = ParseEnum(
                    overlay.Corner,
                    "branding.overlay.corner",
                    OverlayCorner.BottomRight,
                    CornerBottomRight,
                    reports,
                    (CornerTopLeft, OverlayCorner.TopLeft),
                    (CornerTopRight, OverlayCorner.TopRight),
                    (CornerBottomLeft, OverlayCorner.BottomLeft),
                    (CornerBottomRight, OverlayCorner.BottomRight)),
                SizePercent = overlay.SizePercent ?? 6d,
                Opacity = overlay.Opacity ?? 0.6d,
                MarginPercent = overlay.MarginPercent ?? 2d,
            };
        }

        return branding;
    }

    /// <summary>
    /// Maps a manifest <c>items[].media_type</c> string to a <see cref="MediaType"/>. An absent or
    /// blank value defaults to <see cref="MediaType.Image"/>; an unrecognized value yields
    /// <see langword="null"/>.
    /// </summary>
    public static MediaType? ReadMediaType(string? value)
    {
        // Blank means Image, but an unknown kind returns null, so callers can tell "unspecified"
        // apart from "unsupported" and decide whether to skip the item.
        if (string.IsNullOrWhiteSpace(value))
        {
            return MediaType.Image;
        }

        return value switch
        {
            MediaImage => MediaType.Image,
            MediaVideo => MediaType.Video,
            MediaLivePhoto => MediaType.LivePhoto,
            _ => null,
        };
    }

    /// <summary>
    /// Builds a manifest <c>playback</c> block from a typed
    /// <see cref="BundlePlaybackPreferences"/> for export. Every field is always written,
    /// with the one exception of <see cref="BundlePlaybackJson.ShuffleSeed"/>, which is only
    /// written when the sort kind is <see cref="BundleSort.Random"/>.
    /// </summary>
    public static BundlePlaybackJson WritePlayback(BundlePlaybackPreferences prefs)
    {
        // Unlike the other writers, playback is required, so null throws here instead of yielding
        // a null block.
        if (prefs is null)
        {
            throw new ArgumentNullException(nameof(prefs));
        }

        // Every switch ends in a default arm that writes the field's fallback literal, so an
        // out-of-range enum value is exported as the default instead of throwing.
        return new BundlePlaybackJson
        {
            Mode = prefs.Mode == SlideshowDisplayMode.Collage ? ModeCollage : ModeStandard,
            CollageLayout = prefs.CollageLayout switch
            {
                CollageLayout.Scatter => LayoutScatter,
                CollageLayout.Collage => LayoutVaried,
                _ => LayoutFlow,
            },
            IntervalSeconds = prefs.IntervalSeconds,
            AutoAdvance = prefs.AutoAdvance,
            Loop = prefs.Loop,
            ReshuffleOnLoop = prefs.ReshuffleOnLoop,
            Sort = prefs.Sort switch
            {
                BundleSort.Sequential => SortSequential,
                BundleSort.Created => SortCreated,
                BundleSort.Modified => SortModified,
                _ => SortRandom,
            },
            ShuffleSeed = prefs.Sort == BundleSort.Random ? prefs.ShuffleSeed : null,
            Crossfade = prefs.Crossfade,
            TransitionSeconds = prefs.TransitionSeconds,
            ImageScaling = prefs.ImageScaling switch
            {
                ImageScalingMode.FillScreen => ScalingFill,
                ImageScalingMode.ActualSize => ScalingActual,
                _ => ScalingFit,
            },
            Background = prefs.Background == BundleBackground.DarkGray ? BackgroundDarkGray : BackgroundBlack,
            ImageFilter = prefs.ImageFilter switch
            {
                ImageFilter.BlackAndWhite => FilterBlackAndWhite,
                ImageFilter.Sepia => FilterSepia,
                ImageFilter.Vintage => FilterVintage,
                _ => FilterNone,
            },
            ShowImageInfo = prefs.ShowImageInfo,
            FileDisplayFormat = prefs.FileDisplayFormat switch
            {
                FileDisplayFormat.RelativePath => DisplayFormatRelativePath,
                FileDisplayFormat.AbsolutePath => DisplayFormatAbsolutePath,
                FileDisplayFormat.ParentPlusFilename => DisplayFormatParentPlusFilename,
                _ => DisplayFormatFilenameOnly,
            },
            ShowProgress = prefs.ShowProgress,
            Flow = new BundleFlowJson
            {
                Orientation = prefs.Flow.Orientation == FlowOrientation.Horizontal
                    ? OrientationHorizontal
                    : OrientationVertical,
                ColumnAdjustment = prefs.Flow.ColumnAdjustment,
                InfiniteScroll = prefs.Flow.InfiniteScroll,
                BidirectionalScroll = prefs.Flow.BidirectionalScroll,
                ScrollSpeed = prefs.Flow.ScrollSpeed,
                AutoCycleTiles = prefs.Flow.AutoCycleTiles,
                TilesPerChange = prefs.Flow.TilesPerChange,
                StaggerSwaps = prefs.Flow.StaggerSwaps,
                WeightMode = prefs.Flow.WeightMode == FlowWeightMode.Weighted
                    ? WeightWeighted
                    : WeightProportional,
            },
        };
    }

    /// <summary>
    /// Builds a manifest <c>display</c> block from a typed
    /// <see cref="BundleDisplayPreferences"/> for export — or <see langword="null"/> if
    /// <paramref name="prefs"/> is <see langword="null"/>. The <c>preferred_per_screen</c>
    /// list is only written when there is at least one row.
    /// </summary>
    public static BundleDisplayJson? WriteDisplay(BundleDisplayPreferences? prefs)
    {
        if (prefs is null)
        {
            return null;
        }

        // Display writes null for unmatched enum values instead of a default literal, which
        // matches ReadDisplay treating absent hints as unset.
        return new BundleDisplayJson
        {
            PreferredScreenCount = prefs.PreferredScreenCount,
            PreferredControlScope = prefs.PreferredControlScope switch
            {
                ControlScope.All => ScopeLinked,
                ControlScope.Mirrored => ScopeMirrored,
                ControlScope.FocusedOnly => ScopeIndependent,
                _ => null,
            },
            PreferredSyncMode = prefs.PreferredSyncMode switch
            {
                SyncMode.Synchronized => SyncSynchronized,
                SyncMode.Phased => SyncPhased,
                _ => null,
            },
            PreferredPhaseDelaySeconds = prefs.PreferredPhaseDelaySeconds,
            PreferDuplicateAvoidance = prefs.PreferDuplicateAvoidance,
            PreferredPerScreen = prefs.PreferredPerScreen.Count == 0
                ? null
                : prefs.PreferredPerScreen.Select(perScreen => new BundlePerScreenJson
                {
                    ScreenOrdinal = perScreen.ScreenOrdinal,
                    PreferredMode = perScreen.PreferredMode switch
                    {
                        SlideshowDisplayMode.Collage => ModeCollage,
                        SlideshowDisplayMode.Standard => ModeStandard,
                        _ => null,
                    },
                    PreferredCollageLayout = perScreen.PreferredCollageLayout switch
                    {
                        CollageLayout.Scatter => LayoutScatter,
                        CollageLayout.Collage => LayoutVaried,
                        CollageLayout.Flow => LayoutFlow,
                        _ => null,
                    },
                }).ToList(),
        };
    }

    /// <summary>
    /// Builds a manifest <c>branding</c> block from a <see cref="BundleBrandingRequest"/> for
    /// export — or <see langword="null"/> if <paramref name="branding"/> is
    /// <see langword="null"/>. <paramref name="logoAssetPath"/> is the already-resolved
    /// relative path of the logo inside the bundle, or <see langword="null"/> when there is
    /// no logo to ship.
    /// </summary>
    public static BundleBrandingJson? WriteBranding(BundleBrandingRequest? branding, string? logoAssetPath)
    {
        if (branding is null)
        {
            return null;
        }

        // The logo path is written exactly as given and is not blank-checked, unlike the display
        // name.
        var json = new BundleBrandingJson
        {
            DisplayName = string.IsNullOrWhiteSpace(branding.DisplayName) ? null : branding.DisplayName,
            LogoAsset = logoAssetPath,
            Holding = branding.ShowOnHolding,
        };

        if (branding.Overlay is { } overlay)
        {
            json.Overlay = new BundleBrandOverlayJson
            {
                Enabled = overlay.Enabled,
                Corner = overlay.Corner switch
                {
                    OverlayCorner.TopLeft => CornerTopLeft,
                    OverlayCorner.TopRight => CornerTopRight,
                    OverlayCorner.BottomLeft => CornerBottomLeft,
                    _ => CornerBottomRight,
                },
                SizePercent = overlay.SizePercent,
                Opacity = overlay.Opacity,
                MarginPercent = overlay.MarginPercent,
            };
        }

        return json;
    }

    /// <summary>
    /// Writes a <see cref="MediaType"/> as its manifest <c>items[].media_type</c> literal —
    /// <see cref="MediaImage"/>, <see cref="MediaVideo"/>, or <see cref="MediaLivePhoto"/>.
    /// </summary>
    public static string WriteMediaType(MediaType mediaType) => mediaType switch
    {
        MediaType.Video => MediaVideo,
        MediaType.LivePhoto => MediaLivePhoto,
        _ => MediaImage,
    };

    /// <summary>
    /// Matching is ordinal and case-sensitive, so "Collage" or " collage" is reported as unknown
    /// and falls back. Blank input returns the fallback without any report.
    /// </summary>
    private static T ParseEnum<T>(
        string? value,
        string fieldPath,
        T fallback,
        string fallbackName,
        ICollection<BundleReport>? reports,
        params (string Literal, T Value)[] known)
        where T : struct
    {
        // Whitespace-only values count as unspecified and return the fallback silently.
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        foreach (var (literal, enumValue) in known)
        {
            if (string.Equals(literal, value, StringComparison.Ordinal))
            {
                return enumValue;
            }
        }

        // When reports is null, unknown values are still defaulted, but nothing is recorded.
        reports?.Add(new BundleReport(
            BundleReportCode.UnknownEnumValueDefaulted,
            $"{fieldPath} held unrecognized value '{value}'; used '{fallbackName}'.")
        {
            FieldPath = fieldPath,
            UnrecognizedValue = value,
            DefaultUsed = fallbackName,
        });
        return fallback;
    }
}
