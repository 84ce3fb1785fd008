namespace Fennotec.DisplayEngine.Services;

/// <summary>A display filter applied to images.</summary>
public enum ImageFilter
{
    /// <summary>
    /// None must stay first so that a default-initialized filter means no filter.
    /// </summary>
    None,
    BlackAndWhite,
    Sepia,
    Vintage
}

/// <summary>The outcome of an image file operation.</summary>
public enum ImageOperationError
{
    None,
    FileNotFound,
    OperationFailed
}
