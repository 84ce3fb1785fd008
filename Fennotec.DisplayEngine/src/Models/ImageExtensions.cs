using System;
using System.Collections.Generic;
using System.IO;

namespace Fennotec.DisplayEngine.Models
{
    /// <summary>
    /// Still and animated image extensions the engine shows: the formats WPF decodes, plus HEIC and
    /// camera RAW, which go through Magick (see HeicDecoder).
    /// </summary>
    public static class ImageExtensions
    {
        public static readonly HashSet<string> All = new(StringComparer.OrdinalIgnoreCase)
        {
            ".jpg",".jpeg",".png",".bmp",".gif",".webp",".tif",".tiff",
            ".heic",".heif",
            ".nef",".cr2",".cr3",".arw",".dng",".orf",".rw2",".pef",".raf"
        };

        /// <summary>
        /// True when <paramref name="filePath"/> has a recognised image extension, in any case.
        /// </summary>
        public static bool IsImageFile(string? filePath)
        {
            if (string.IsNullOrEmpty(filePath)) return false;
            return All.Contains(Path.GetExtension(filePath));
        }
    }
}
