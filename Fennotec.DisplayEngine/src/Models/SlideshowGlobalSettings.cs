/*
 * Keeps slideshow-wide preferences and stores them as indented JSON, read once through Load and
 * written back whole after a persisted value changes. The toolkit generates observable properties
 * from the underscored fields, and their change hooks and the hand-written PhasedDelaySeconds
 * setter call Save. The JsonIgnore label and Is* properties are views over ControlScope and
 * EscBehavior for binding. Load and Save catch I/O and JSON errors and only log them to the
 * console.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Fennotec.DisplayEngine.Abstractions;
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fennotec.DisplayEngine.Models
{
    public partial class SlideshowGlobalSettings : ObservableObject
    {
        /// <summary>
        /// When set, both Load and Save use this path instead of the roaming default; it is static,
        /// so it affects every instance and should be set before Load.
        /// </summary>
        internal static string? SettingsPathOverride;

        private static string DefaultSettingsPath =>
            EngineServices.RoamingAppDataPath("slideshow_global_settings.json");

        private static string SettingsPath => SettingsPathOverride ?? DefaultSettingsPath;
        /// <summary>
        /// A ControlScope change also raises change notifications for the short label and the three
        /// Is* properties, because they derive from it and bound views would otherwise keep showing
        /// the old values.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ControlScopeShortLabel))]
        [NotifyPropertyChangedFor(nameof(IsFocusedOnly))]
        [NotifyPropertyChangedFor(nameof(IsAll))]
        [NotifyPropertyChangedFor(nameof(IsMirrored))]
        private ControlScope _controlScope = ControlScope.All;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(EscBehaviorDescription))]
        private EscBehavior _escBehavior = EscBehavior.StopAll;

        [ObservableProperty]
        private bool _duplicateAvoidance = true;

        /// <summary>
        /// Single SyncMode value shared by all engines. Default Synchronized.
        /// </summary>
        [ObservableProperty]
        private SyncMode _syncMode = SyncMode.Synchronized;

        /// <summary>
        /// A plain backing field, so that the public property below can clamp the value before it
        /// is stored.
        /// </summary>
        private double _phasedDelaySeconds = PhaseDelay.Default;

        /// <summary>
        /// Gap between adjacent monitors' image transitions in <see cref="SyncMode.Phased"/>
        /// mode. Clamped to the range [0.1, 5] seconds.
        /// </summary>
        public double PhasedDelaySeconds
        {
            get => _phasedDelaySeconds;
            set
            {
                // The clamp runs before the equality check, so assigning a value above the maximum
                // while the maximum is already stored changes nothing and skips the save.
                var clamped = Math.Clamp(value, PhaseDelay.Minimum, PhaseDelay.Maximum);
                // SetProperty stores the value and raises PropertyChanged only when it differs
                // from the current one, so the file is written only on a real change.
                if (SetProperty(ref _phasedDelaySeconds, clamped))
                {
                    Save();
                }
            }
        }

        [ObservableProperty]
        private bool _autoDividePhaseDelay = false;

        /// <summary>
        /// Device name of the first display in the Phase mode cascade.
        /// Empty string = default order.
        /// </summary>
        [ObservableProperty]
        private string _firstDisplayDeviceName = string.Empty;

        /// <summary>
        /// Whether the multi-monitor tip has been shown. Excluded from serialization.
        /// </summary>
        [JsonIgnore]
        public bool HasShownMultiMonitorTip { get; set; }

        // Helper properties for UI binding
        [JsonIgnore]
        public string ControlScopeShortLabel => ControlScope switch
        {
            ControlScope.FocusedOnly => "Independent",
            ControlScope.All => "Linked",
            ControlScope.Mirrored => "Mirror",
            _ => "Independent"
        };

        [JsonIgnore]
        public bool IsFocusedOnly
        {
            get => ControlScope == ControlScope.FocusedOnly;
            // Assigning false is ignored, so unchecking one radio button bound to these properties
            // cannot leave the scope unset.
            set { if (value) ControlScope = ControlScope.FocusedOnly; }
        }

        [JsonIgnore]
        public bool IsAll
        {
            get => ControlScope == ControlScope.All;
            set { if (value) ControlScope = ControlScope.All; }
        }

        [JsonIgnore]
        public bool IsMirrored
        {
            get => ControlScope == ControlScope.Mirrored;
            set { if (value) ControlScope = ControlScope.Mirrored; }
        }

        [JsonIgnore]
        public string EscBehaviorDescription => EscBehavior switch
        {
            EscBehavior.StopFocused => "Stops only the focused slideshow window",
            EscBehavior.StopAll => "Stops all running slideshows at once",
            EscBehavior.ExitFullscreenFirst => "First exits fullscreen, second ESC stops the slideshow",
            _ => "Stops all running slideshows at once"
        };

        /// <summary>
        /// The toolkit calls these hooks only after it has stored a different value, so assigning
        /// the same value again does not write the file.
        /// </summary>
        partial void OnControlScopeChanged(ControlScope value) => Save();

        partial void OnEscBehaviorChanged(EscBehavior value) => Save();

        partial void OnDuplicateAvoidanceChanged(bool value) => Save();

        partial void OnSyncModeChanged(SyncMode value) => Save();

        partial void OnAutoDividePhaseDelayChanged(bool value) => Save();

        partial void OnFirstDisplayDeviceNameChanged(string value) => Save();

        /// <summary>
        /// Steps All to Mirrored to FocusedOnly and back to All; an unknown value falls to
        /// FocusedOnly, and each step saves through the change hook.
        /// </summary>
        public void CycleControlScope()
        {
            ControlScope = ControlScope switch
            {
                ControlScope.FocusedOnly => ControlScope.All,
                ControlScope.All => ControlScope.Mirrored,
                ControlScope.Mirrored => ControlScope.FocusedOnly,
                _ => ControlScope.FocusedOnly
            };
        }

        public static SlideshowGlobalSettings Load()
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    var json = File.ReadAllText(SettingsPath);
                    // Deserializing assigns the public setters, so any value that differs from a
                    // default fires the save hooks and rewrites the file during loading.
                    var settings = JsonSerializer.Deserialize<SlideshowGlobalSettings>(json);

                    if (settings != null)
                    {
                        Console.WriteLine($"[SlideshowGlobalSettings] Loaded - Scope: {settings.ControlScope}, ESC: {settings.EscBehavior}");
                        return settings;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SlideshowGlobalSettings] Error loading: {ex.Message}");
            }

            // A missing file, invalid JSON, or a literal null all end here with fresh defaults.
            return new SlideshowGlobalSettings();
        }

        public void Save()
        {
            try
            {
                // GetDirectoryName returns null for a root path; the folder is created first
                // because WriteAllText fails when the directory is missing.
                var directory = Path.GetDirectoryName(SettingsPath);
                if (directory != null && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var options = new JsonSerializerOptions { WriteIndented = true };
                // Every public property without JsonIgnore is written, so the labels, the Is*
                // flags and HasShownMultiMonitorTip never reach the file.
                var json = JsonSerializer.Serialize(this, options);
                File.WriteAllText(SettingsPath, json);

                Console.WriteLine($"[SlideshowGlobalSettings] Saved - Scope: {ControlScope}, ESC: {EscBehavior}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SlideshowGlobalSettings] Error saving: {ex.Message}");
            }
        }

        /// <summary>
        /// Each assignment that changes a value saves separately, so a reset can write the file up
        /// to seven times; HasShownMultiMonitorTip is a plain property and triggers no save.
        /// </summary>
        public void ResetToDefaults()
        {
            ControlScope = ControlScope.All;
            EscBehavior = EscBehavior.StopAll;
            DuplicateAvoidance = true;
            SyncMode = SyncMode.Synchronized;
            PhasedDelaySeconds = PhaseDelay.Default;
            AutoDividePhaseDelay = false;
            FirstDisplayDeviceName = string.Empty;
            HasShownMultiMonitorTip = false;
        }
    }
}
