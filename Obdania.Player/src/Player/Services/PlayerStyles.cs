using Fennotec.DisplayEngine.Models;

namespace Obdania.Player.Services
{
    /// <summary>
    /// The client's extension of the display engine's look concept.
    ///
    /// The engine has Slideshow and Collage. Collage arrives in two mounting looks.
    /// </summary>
    public enum PlayerStyle
    {
        /// <summary>Slideshow: one item at a time.</summary>
        Classic,

        /// <summary>Collage in the photo wall layout.</summary>
        PhotoWall,

        /// <summary>Collage in the memory table layout.</summary>
        MemoryTable,
    }

    /// <summary>
    /// Names a style in a way that survives a new one being added.
    /// </summary>
    public static class PlayerStyles
    {
        /// <summary>
        /// This order is the order FromId searches in.
        /// </summary>
        public static readonly PlayerStyle[] All =
        {
            PlayerStyle.PhotoWall,
            PlayerStyle.MemoryTable,
            PlayerStyle.Classic,
        };

        /// <summary>
        /// The stable token a control panel sends. Deliberately not derived from the
        /// enum name: a rename should break a test, not the operator's saved choice.
        /// </summary>
        public static string Id(this PlayerStyle style) => style switch
        {
            PlayerStyle.PhotoWall => "photo-wall",
            PlayerStyle.MemoryTable => "memory-table",
            _ => "classic",
        };

        public static string Title(this PlayerStyle style) => style switch
        {
            PlayerStyle.PhotoWall => "Photo Wall",
            PlayerStyle.MemoryTable => "Memory Table",
            _ => "Classic",
        };

        /// <summary>
        /// Matching ignores case; an unknown or null id returns null.
        /// </summary>
        public static PlayerStyle? FromId(string? id)
        {
            foreach (var style in All)
            {
                if (string.Equals(Id(style), id, System.StringComparison.OrdinalIgnoreCase))
                    return style;
            }
            return null;
        }

        /// <summary>
        /// The style a bundle's own settings asked for: a mode and a layout.
        /// </summary>
        public static PlayerStyle From(SlideshowDisplayMode mode, CollageLayout layout)
        {
            if (mode == SlideshowDisplayMode.Standard) return PlayerStyle.Classic;
            // Any collage layout other than Scatter falls back to PhotoWall.
            return layout == CollageLayout.Scatter
                ? PlayerStyle.MemoryTable
                : PlayerStyle.PhotoWall;
        }

        /// <summary>
        /// The look actually put up at startup: the operator's saved choice when there is one,
        /// otherwise what the bundle asks for.
        /// </summary>
        public static PlayerStyle Initial(string? savedStyleId, SlideshowDisplayMode mode, CollageLayout layout) =>
            FromId(savedStyleId) ?? From(mode, layout);
    }
}
