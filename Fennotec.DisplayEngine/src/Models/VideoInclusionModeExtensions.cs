/*
 * Extension predicates that answer yes/no questions about a VideoInclusionMode.
 */
namespace Fennotec.DisplayEngine.Models;

public static class VideoInclusionModeExtensions
{
    /// <summary>
    /// Every mode except the enum's zero value suppresses the sheet.
    /// </summary>
    public static bool SuppressesMediaRowSheet(this VideoInclusionMode mode)
        => mode != default(VideoInclusionMode);

    /// <summary>
    /// Whether this mode default-includes announcement videos.
    /// </summary>
    public static bool DefaultIncludesVideos(this VideoInclusionMode mode)
        => mode != VideoInclusionMode.NeverInclude;
}
