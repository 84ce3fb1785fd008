using System.Text.Json.Serialization;

namespace Fennotec.DisplayEngine.Models;

/// <summary>How an animated image is encoded.</summary>
public enum AnimationType
{
    None,
    Gif,
    WebP
}

/// <summary>A supported cloud storage provider.</summary>
public enum CloudProviderType
{
    GoogleDrive,
    GooglePhotos,
    Dropbox,
    OneDrive,
    ICloud
}

/// <summary>How a collage arranges its slots.</summary>
public enum CollageLayout
{
    Collage,
    Flow,
    Scatter
}

/// <summary>How one collage edit changed its slots.</summary>
public enum CollageMutationKind
{
    Seed,
    AdvanceSlot,
    ReshuffleVariant,
    ScatterDrop,
    ReorderDrop
}

/// <summary>A collage's part in mirrored playback.</summary>
public enum CollageRole
{
    Independent,
    MirrorLeader,
    MirrorFollower
}

/// <summary>The direction of an immediate collage wall advance.</summary>
public enum CollageWallStep
{
    Forward,
    Back
}

/// <summary>Which collage cells a control acts on.</summary>
public enum ControlScope
{
    FocusedOnly,
    All,
    Mirrored
}

/// <summary>
/// Resolved S/M/L control-rail size.
/// </summary>
public enum ControlSize
{
    /// <summary>
    /// The serialized names match the member names, so renaming a member without keeping the
    /// attribute changes the JSON form of this enum.
    /// </summary>
    [JsonPropertyName("Small")] Small,
    [JsonPropertyName("Medium")] Medium,
    [JsonPropertyName("Large")] Large
}

/// <summary>Escape priority when one collage affordance may be dismissed.</summary>
public enum EscBehavior
{
    StopFocused,
    StopAll,
    ExitFullscreenFirst
}

/// <summary>
/// How a file name is displayed.
/// </summary>
public enum FileDisplayFormat
{
    /// <summary>Just the file name.</summary>
    [JsonPropertyName("Filename Only")] FilenameOnly,

    /// <summary>Path relative to the host's <c>root</c>.</summary>
    [JsonPropertyName("Relative Path")] RelativePath,

    /// <summary>The full path as written.</summary>
    [JsonPropertyName("Absolute Path")] AbsolutePath,

    /// <summary>Immediate folder plus file name.</summary>
    [JsonPropertyName("Parent + Filename")] ParentPlusFilename
}

/// <summary>
/// Which axis a Flow column's slots run along.
/// </summary>
public enum FlowOrientation
{
    /// <summary>Slots stack top to bottom (the unrotated layout).</summary>
    Vertical,
    /// <summary>Slots sit side by side left to right.</summary>
    Horizontal
}

/// <summary>
/// How one Flow column's own time is derived.
/// </summary>
public enum FlowWeightMode
{
    Proportional,
    Weighted
}

/// <summary>How an image is scaled to the screen.</summary>
public enum ImageScalingMode
{
    /// <summary>
    /// These display strings are the serialized form, so editing a label breaks reading settings
    /// that were already saved.
    /// </summary>
    [JsonPropertyName("Fit to Screen")] FitToScreen,
    [JsonPropertyName("Fill Screen")] FillScreen,
    [JsonPropertyName("Actual Size")] ActualSize
}

/// <summary>A first-class content type.</summary>
public enum MediaType
{
    Image,
    Video,
    LivePhoto
}

/// <summary>A screen corner for an overlay.</summary>
[JsonConverter(typeof(OverlayCornerJsonConverter))]
public enum OverlayCorner
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight
}

/// <summary>Limits and default of the phase delay, in seconds.</summary>
public static class PhaseDelay
{
    /// <summary>
    /// This is the allowed range in seconds; the default lies within it.
    /// </summary>
    public const double Minimum = 0.1;
    public const double Maximum = 5.0;
    public const double Default = 0.5;
}

/// <summary>An action that can be bound to a slideshow shortcut.</summary>
public enum SlideshowAction
{
    ToggleFullScreen,
    StartStop,
    NextImage,
    PreviousImage,
    IncreaseInterval,
    DecreaseInterval,
    ToggleSortMode,
    ToggleTransitions,
    ZoomIn,
    ZoomOut,
    ResetZoom,
    Exit,
    MoveToTrash
}

/// <summary>A command sent to a running slideshow.</summary>
public enum SlideshowCommand
{
    NextImage,
    PreviousImage,
    TogglePlayPause,
    Stop,
    ToggleFullScreen,
    IncreaseDuration,
    DecreaseDuration,
    ZoomIn,
    ZoomOut,
    ResetZoom,
    ToggleSortMode,
    CycleImageScaling
}

/// <summary>Whether a slideshow shows one image or a collage.</summary>
public enum SlideshowDisplayMode
{
    Standard,
    Collage
}

/// <summary>Which images a slideshow draws from.</summary>
public enum SlideshowImageSource
{
    /// <summary>
    /// The serialized names differ from the member names, so persisted settings depend on these
    /// exact strings.
    /// </summary>
    [JsonPropertyName("Selected Images Only")] SelectedSubset,
    [JsonPropertyName("Entire Folder")] EntireFolder
}

/// <summary>The slideshow's play order.</summary>
public enum SortMode
{
    /// <summary>
    /// The JSON labels are written to saved settings; change them only if old values are also
    /// accepted.
    /// </summary>
    [JsonPropertyName("Random Order")] Random,
    [JsonPropertyName("Sequential (by File Path)")] Sequential,
    [JsonPropertyName("By Creation Date")] CreationDate,
    [JsonPropertyName("By Modified Date")] ModifiedDate
}

/// <summary>The direction of a transition.</summary>
public enum TransitionDirection
{
    Forward,
    Backward
}

/// <summary>The visual style of a transition.</summary>
[JsonConverter(typeof(TransitionStyleJsonConverter))]
public enum TransitionStyle
{
    None,
    CrossFade,
    KenBurns,
    Slide,
    Zoom,
    Flip,
    Random
}

/// <summary>Whether videos are included in a slideshow.</summary>
public enum VideoInclusionMode
{
    /// <summary>
    /// These labels are persisted; keep them stable when renaming members.
    /// </summary>
    [JsonPropertyName("Ask Each Time")] AskEachTime,
    [JsonPropertyName("Always Include")] AlwaysInclude,
    [JsonPropertyName("Never Include")] NeverInclude
}

/// <summary>A video's playback tier class.</summary>
public enum VideoTier
{
    Tier1,
    Tier2,
    Tier3
}
