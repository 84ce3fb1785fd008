/*
 * Reports whether a file is an animated WebP: it reads up to 4096 bytes, checks the RIFF and WEBP
 * signatures, then scans for an ANMF tag; any open or read failure gives false.
 */
using System.IO;

namespace Fennotec.DisplayEngine.Services;

public static class WebPAnimationDetector
{
    public static bool IsAnimated(string filePath)
    {
        try
        {
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            var header = new byte[4096];
            var read = fs.Read(header, 0, header.Length);
            // Both signatures need bytes 0 through 11.
            if (read < 12) return false;
            if (header[0] != 'R' || header[1] != 'I' || header[2] != 'F' || header[3] != 'F') return false;
            if (header[8] != 'W' || header[9] != 'E' || header[10] != 'B' || header[11] != 'P') return false;

            // Stopping at read - 4 keeps i + 3 within the bytes read.
            for (var i = 12; i < read - 3; i++)
            {
                if (header[i] == 'A' && header[i + 1] == 'N' && header[i + 2] == 'M' && header[i + 3] == 'F')
                    return true;
            }
            return false;
        }
        catch { return false; }
    }
}
