/*
 * Finds installed video players and opens a video in the chosen one, then records an analytics
 * event for the launch. A single shared instance builds its player list once in the constructor
 * from registry values and fixed install paths, and Refresh rebuilds it. LaunchInPreferred reads
 * the preferred player id from the slideshow settings, looks it up in that cached list, and hands
 * the match to Launch. Launch either starts the player's executable or passes the file to the
 * shell association, and then calls TrackLaunchEvent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Fennotec.DisplayEngine.Abstractions;
using Fennotec.DisplayEngine.Models;

namespace Fennotec.DisplayEngine.Services
{
    public class ExternalPlayerLauncher
    {
        /// <summary>
        /// Created lazily by Instance. The null check is repeated inside the lock on _instanceLock
        /// so that concurrent first callers cannot construct two instances.
        /// </summary>
        private static ExternalPlayerLauncher? _instance;
        private static readonly object _instanceLock = new object();
        /// <summary>
        /// Assigned in the constructor and replaced as a whole by Refresh. The list always begins
        /// with the system default entry.
        /// </summary>
        private IReadOnlyList<DetectedPlayer>? _cachedPlayers;

        // P/Invoke for AssocQueryString
        [DllImport("Shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern uint AssocQueryString(uint flags, uint str, string pszAssoc,
            string pszExtra, [Out] char[] pszOut, ref uint pcchOut);

        /// <summary>
        /// Values passed to AssocQueryString: do not fall back to the Unknown class, and return the
        /// associated executable's path.
        /// </summary>
        private const uint ASSOCF_INIT_IGNOREUNKNOWN = 0x00000400;
        private const uint ASSOCSTR_EXECUTABLE = 2;

        public static ExternalPlayerLauncher Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_instanceLock)
                    {
                        if (_instance == null)
                            _instance = new ExternalPlayerLauncher();
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// BuildPlayerList here calls the virtual ReadRegistryString. A subclass override therefore
        /// already runs during this call, before the subclass's own constructor body has run.
        /// </summary>
        protected ExternalPlayerLauncher()
        {
            _cachedPlayers = BuildPlayerList();
        }

        public IReadOnlyList<DetectedPlayer> DetectedPlayers => _cachedPlayers!;

        public void Refresh()
        {
            _cachedPlayers = BuildPlayerList();
        }

        public void LaunchInPreferred(string videoPath, string surface, ImageItem item)
        {
            // Settings are loaded on every call, so a changed preference takes effect at the next
            // launch. A null preference means the system default.
            var settings = SlideshowSettings.Load();
            var preferredId = settings.PreferredVideoPlayer ?? "system_default";

            DetectedPlayer? player = null;
            // The Id match ignores case, so a stored "VLC" selects the "vlc" entry. An id missing
            // from the cached list, such as a player that was not found at the last build, leaves
            // player null, and the system default is used instead.
            foreach (var p in _cachedPlayers!)
            {
                if (string.Equals(p.Id, preferredId, StringComparison.OrdinalIgnoreCase))
                {
                    player = p;
                    break;
                }
            }

            if (player == null)
                player = new DetectedPlayer("system_default", "System Default", null);

            Launch(player, videoPath, surface, item);
        }

        public void Launch(DetectedPlayer player, string videoPath, string surface, ImageItem item)
        {
            try
            {
                // The player runs on its own; each started Process is disposed at once, so its
                // handle is not held.
                // An empty executable path is treated like the system default, so a player with no
                // path still opens through the shell association.
                if (player.Id == "system_default" || string.IsNullOrEmpty(player.ExecutablePath))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = videoPath,
                        UseShellExecute = true
                    })?.Dispose();
                }
                else if (File.Exists(player.ExecutablePath))
                {
                    // The video path is wrapped in quotes so that a path with spaces reaches the
                    // player as one argument.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = player.ExecutablePath,
                        Arguments = $"\"{videoPath}\"",
                        UseShellExecute = false
                    })?.Dispose();
                }
                else
                {
                    // Exe no longer exists — fall back to system default
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = videoPath,
                        UseShellExecute = true
                    })?.Dispose();
                }
            }
            catch (Exception)
            {
                // Launch failures are ignored; the launch is still tracked below
            }

            // This call sits after the try block, so the event is recorded even when starting the
            // process threw. It records the requested player's Id rather than the fallback that
            // was used: a "vlc" entry whose exe is gone opens through the shell but is still
            // tracked as "vlc".
            TrackLaunchEvent(player.Id, item, surface);
        }

        /// <summary>
        /// The system default entry comes first and is always present, so the list is never empty.
        /// VLC, MPC-HC and Windows Media Player follow, each added only when its probe returns an
        /// existing exe path.
        /// </summary>
        public IReadOnlyList<DetectedPlayer> BuildPlayerList()
        {
            var list = new List<DetectedPlayer>
            {
                new DetectedPlayer("system_default", "System Default", null)
            };

            var vlc = FindVlc();
            if (vlc is not null)
                list.Add(new DetectedPlayer("vlc", "VLC", vlc));

            var mpc = FindMpcHc();
            if (mpc is not null)
                list.Add(new DetectedPlayer("mpc_hc", "MPC-HC", mpc));

            var wmp = FindWmp();
            if (wmp is not null)
                list.Add(new DetectedPlayer("wmp", "Windows Media Player", wmp));

            return list;
        }

        /// <summary>
        /// Tries the VLC InstallDir value, then the WOW6432Node copy of it, then two standard
        /// Program Files paths. The first candidate whose vlc.exe exists is returned; if none
        /// exists, the result is null.
        /// </summary>
        internal string? FindVlc()
        {
            // VLC 64-bit (HKLM)
            var installDir = ReadRegistryString(
                RegistryHive.LocalMachine,
                @"SOFTWARE\VideoLAN\VLC",
                "InstallDir");
            if (!string.IsNullOrEmpty(installDir))
            {
                var path = Path.Combine(installDir, "vlc.exe");
                if (File.Exists(path)) return path;
            }

            // VLC 32-bit (HKLM WOW6432Node)
            installDir = ReadRegistryString(
                RegistryHive.LocalMachine,
                @"SOFTWARE\WOW6432Node\VideoLAN\VLC",
                "InstallDir");
            if (!string.IsNullOrEmpty(installDir))
            {
                var path = Path.Combine(installDir, "vlc.exe");
                if (File.Exists(path)) return path;
            }

            // Hardcoded fallbacks
            string[] fallbacks = {
                @"C:\Program Files\VideoLAN\VLC\vlc.exe",
                @"C:\Program Files (x86)\VideoLAN\VLC\vlc.exe"
            };
            foreach (var path in fallbacks)
            {
                if (File.Exists(path)) return path;
            }

            return null;
        }

        /// <summary>
        /// Uses the same probe order as FindVlc, but this registry value already holds the full exe
        /// path. Among the fallbacks, the 64-bit exe name is checked first.
        /// </summary>
        internal string? FindMpcHc()
        {
            // HKLM first, then WOW6432Node
            var exePath = ReadRegistryString(
                RegistryHive.LocalMachine,
                @"SOFTWARE\MPC-HC\MPC-HC",
                "ExePath");
            if (!string.IsNullOrEmpty(exePath) && File.Exists(exePath))
                return exePath;

            exePath = ReadRegistryString(
                RegistryHive.LocalMachine,
                @"SOFTWARE\WOW6432Node\MPC-HC\MPC-HC",
                "ExePath");
            if (!string.IsNullOrEmpty(exePath) && File.Exists(exePath))
                return exePath;

            string[] fallbacks = {
                @"C:\Program Files\MPC-HC\mpc-hc64.exe",
                @"C:\Program Files\MPC-HC\mpc-hc.exe",
                @"C:\Program Files (x86)\MPC-HC\mpc-hc.exe"
            };
            foreach (var path in fallbacks)
            {
                if (File.Exists(path)) return path;
            }

            return null;
        }

        internal string? FindWmp()
        {
            const string wmpPath = @"C:\Program Files\Windows Media Player\wmplayer.exe";
            if (File.Exists(wmpPath))
                return wmpPath;

            return null;
        }

        /// <summary>
        /// Uses a two-call pattern. The first call, with a null buffer, reports the needed length
        /// in characters including the terminator; the second call fills a buffer of that size.
        /// </summary>
        public string? QuerySystemDefaultExecutable(string extension = ".mp4")
        {
            try
            {
                uint pcchOut = 0;
                // First call to get required buffer size
                AssocQueryString(
                    ASSOCF_INIT_IGNOREUNKNOWN,
                    ASSOCSTR_EXECUTABLE,
                    extension,
                    null,
                    null,
                    ref pcchOut);

                // A length of zero means no association was found or the size query failed.
                if (pcchOut == 0) return null;

                var buffer = new char[pcchOut];
                var hr = AssocQueryString(
                    ASSOCF_INIT_IGNOREUNKNOWN,
                    ASSOCSTR_EXECUTABLE,
                    extension,
                    null,
                    buffer,
                    ref pcchOut);

                // hr 0 is S_OK. pcchOut counts the terminator, so a 10-character path reports 11
                // and the returned string takes only the first 10 characters.
                if (hr == 0)
                    return new string(buffer, 0, (int)(pcchOut - 1)); // -1 for null terminator

                return null;
            }
            catch (Exception)
            {
                // Any failure of the native call yields null, the same result as an absent
                // association.
                return null;
            }
        }

        /// <summary>
        /// Reads through the 64-bit view, so subkeys naming WOW6432Node are used exactly as given.
        /// Returns null when the key or value is absent, when the value is not a string (for
        /// example a DWORD), or when the read throws.
        /// </summary>
        protected virtual string? ReadRegistryString(RegistryHive hive, string subKey, string valueName)
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
                using var key = baseKey.OpenSubKey(subKey);
                return key?.GetValue(valueName) as string;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void TrackLaunchEvent(string playerId, ImageItem item, string surface)
        {
            // Any tier outside the three mapped values is reported as "unknown".
            string tier = item.VideoTier switch
            {
                VideoTier.Tier1 => "tier1",
                VideoTier.Tier2 => "tier2",
                VideoTier.Tier3 => "tier3",
                _ => "unknown"
            };

            EngineServices.Analytics.Track(
                "video_external_launch_clicked",
                new Dictionary<string, object>
                {
                    { "player", playerId },
                    { "tier", tier },
                    { "source", "local" },
                    { "surface", surface }
                });
        }
    }
}
