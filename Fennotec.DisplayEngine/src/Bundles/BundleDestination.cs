/*
 * Reports, for a proposed destination folder, whether it exists, how much free space and which
 * file system its drive has, and whether a file can be written into it. Any exception leaves the
 * remaining fields at their defaults instead of reaching the caller.
 */
using System;
using System.IO;

namespace Fennotec.DisplayEngine.Bundles;

public static class BundleDestination
{
    // Never throws; classifies what it can.
    public static BundleDestinationInfo Inspect(string path)
    {
        var info = new BundleDestinationInfo(path);
        // A blank or whitespace path returns the info with every field still at its default.
        if (string.IsNullOrWhiteSpace(path)) return info;

        try
        {
            info.Exists = Directory.Exists(path);

            // GetFullPath resolves a relative path against the current directory, so a root can
            // still be found for the drive lookup.
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(root))
            {
                var drive = new DriveInfo(root);
                // Free space and format are filled in only for a ready drive; otherwise they keep
                // their defaults.
                if (drive.IsReady)
                {
                    info.AvailableFreeBytes = drive.AvailableFreeSpace;
                    info.FileSystem = drive.DriveFormat;
                }
            }

            if (info.Exists)
            {
                // Writability is tested by creating and then deleting an empty file, and it is
                // tested only when the folder exists.
                string probe = Path.Combine(path, ".obdania-write-probe");
                try
                {
                    File.WriteAllBytes(probe, Array.Empty<byte>());
                    File.Delete(probe);
                    info.IsWritable = true;
                }
                catch
                {
                    info.IsWritable = false;
                }
            }
        }
        catch
        {
            // leave unknowns unknown
        }

        return info;
    }
}
