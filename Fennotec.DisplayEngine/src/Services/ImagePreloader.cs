namespace Fennotec.DisplayEngine.Services;

/// <summary>
/// The preloader a <see cref="FilePathToImageSourceConverter"/> may be handed. Nothing assigns one
/// yet, so it holds no members.
/// </summary>
public class ImagePreloader
{
}
