using System;

namespace Fennotec.DisplayEngine.Services;

/// <summary>
/// Short codec names for Media Foundation subtypes. Media Foundation builds its subtype GUIDs as
/// {XXXXXXXX-0000-0010-8000-00AA00389B71}: a video subtype carries a FOURCC in its first four bytes,
/// an audio subtype a WAVE_FORMAT tag. Unknown subtypes give null.
/// </summary>
internal static class MediaSubtypeNames
{
    private const string BaseSuffix = "-0000-0010-8000-00AA00389B71";

    public static string? Video(Guid subtype)
    {
        if (!TryGetTag(subtype, out uint tag))
        {
            return null;
        }

        // The FOURCC is stored little-endian: the first character is the lowest byte.
        var fourCc = string.Create(4, tag, static (span, value) =>
        {
            for (int i = 0; i < 4; i++)
            {
                span[i] = (char)((value >> (8 * i)) & 0xFF);
            }
        });
        return fourCc.ToUpperInvariant() switch
        {
            "H264" or "AVC1" => "h264",
            "HEVC" or "H265" or "HVC1" => "hevc",
            "VP80" => "vp8",
            "VP90" => "vp9",
            "AV01" => "av1",
            "MP4V" or "M4S2" or "MP4S" => "mpeg4",
            "MP43" => "msmpeg4",
            "MPG1" => "mpeg1",
            "MPG2" => "mpeg2",
            "WMV1" or "WMV2" or "WMV3" => "wmv",
            "WVC1" => "vc1",
            "MJPG" => "mjpeg",
            "DVSD" or "DV25" or "DV50" => "dv",
            _ => null
        };
    }

    public static string? Audio(Guid subtype)
    {
        if (!TryGetTag(subtype, out uint tag))
        {
            return null;
        }

        return tag switch
        {
            0x0001 => "pcm",
            0x0003 => "pcm_float",
            0x0050 => "mp2",
            0x0055 => "mp3",
            0x0160 or 0x0161 => "wma",
            0x0162 => "wma_pro",
            0x0163 => "wma_lossless",
            0x1610 or 0x1600 => "aac",
            0x2000 => "ac3",
            0x2001 => "dts",
            0xF1AC => "flac",
            0x6C61 => "alac",
            0x704F => "opus",
            _ => null
        };
    }

    private static bool TryGetTag(Guid subtype, out uint tag)
    {
        var text = subtype.ToString("D").ToUpperInvariant();
        tag = 0;
        return text.EndsWith(BaseSuffix, StringComparison.Ordinal)
            && uint.TryParse(text.AsSpan(0, 8), System.Globalization.NumberStyles.HexNumber, null, out tag);
    }
}
