using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Obdania.Branding;
using Obdania.Configuration;
using Obdania.Diagnostics;
using Obdania.Services;
using Fennotec.DisplayEngine.Services;

namespace Obdania.ViewModels;

/// <summary>
/// The branding panel: one logo, the name on the waiting screen, and the
/// small corner mark.
///
/// <para>
/// Every change is written straight to <see cref="CustomerBranding"/> and saved at once.
/// That is the acceptance bar for this panel — a player picks a file, opens Settings again, and
/// finds it exactly as they left it. There is no Save button, and no moment where the choice
/// exists only in the panel.
/// </para>
/// </summary>
public partial class BrandingViewModel : ObservableObject
{
    private readonly CustomerBranding _branding;
    private readonly Func<bool> _isPlaying;
    private readonly Func<string, string?> _pickFile;

    /// <summary>
    /// Starts true so the property assignments in the constructor reach Persist while still loading
    /// and write nothing; cleared only after the first RefreshLogo.
    /// </summary>
    private bool _loading = true;

    /// <summary>
    /// Both delegates are optional so a caller can supply its own playback test and file picker;
    /// without them the panel never counts as playing and shows the standard file dialog.
    /// </summary>
    public BrandingViewModel(Func<bool>? isPlaying = null, Func<string, string?>? pickFile = null)
    {
        _isPlaying = isPlaying ?? (() => false);
        _pickFile = pickFile ?? DefaultPickFile;

        // Working on a copy keeps the active configuration untouched until it is saved.
        _branding = ShellBranding.Current.Clone();

        // A missing name becomes an empty string, so a later edit saves "" rather than null.
        DisplayName = _branding.DisplayName ?? string.Empty;
        ShowOnHoldingScreen = _branding.ShowOnHoldingScreen;
        ShowOnControlWindow = _branding.ShowOnControlWindow;

        Corner = _branding.Overlay.Corner;
        SizePercent = _branding.Overlay.SizePercent;
        Opacity = _branding.Overlay.Opacity;
        MarginPercent = _branding.Overlay.MarginPercent;
        // Assigned after the mark's other settings, and like them it only fills the panel here,
        // because _loading still blocks Persist.
        OverlayEnabled = _branding.Overlay.Enabled;

        RefreshLogo();
        // Flipped only after every field is set; clearing it earlier would save each field as it
        // loads, once per property.
        _loading = false;
    }

    // ---------------------------------------------------------------------
    // The panel's wording — one place, so the page and the tests agree.
    // ---------------------------------------------------------------------

    public string LogoHint => Wording.LogoHint;

    public string NameCaption => Wording.NameCaption;

    public string OverlayCaption => Wording.OverlayCaption;

    public string MarginCaption => Wording.MarginCaption;

    /// <summary>
    /// True when the shell is between playlists and a change can be applied. False while a
    /// video is on air — the page disables itself rather than queueing work it would never
    /// apply on screen.
    /// </summary>
    public bool CanChange => !_isPlaying();

    // ---------------------------------------------------------------------
    // The logo.
    // ---------------------------------------------------------------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLogo))]
    [NotifyPropertyChangedFor(nameof(CanEnableOverlay))]
    [NotifyPropertyChangedFor(nameof(OverlayHint))]
    private ImageSource? _logoImage;

    [ObservableProperty] private string _logoName = Wording.NoLogo;

    [ObservableProperty] private string _logoDetail = string.Empty;

    [ObservableProperty] private string _logoStatus = string.Empty;

    public bool HasLogo => _branding.LogoFile != null;

    /// <summary>
    /// Removing the logo is offered only when there is one to remove and the shell is idle.
    /// </summary>
    public bool CanRemoveLogo => HasLogo && CanChange;

    [RelayCommand]
    private void ChooseLogo()
    {
        // Refused during playback before the picker opens, so the player is never asked for a file
        // that would then be thrown away.
        if (!CanChange) return;

        var path = _pickFile(LogoImporter.PickerFilter);
        // The default picker returns null on cancel; a blank path from a supplied picker is
        // treated the same way, leaving the branding unchanged.
        if (string.IsNullOrWhiteSpace(path)) return; // the player backed out

        var imported = LogoImporter.Import(path);
        // On a failed import the current logo and overlay stay as they were; only the message is
        // shown.
        if (!imported.Succeeded)
        {
            LogoStatus = imported.Message;
            return;
        }

        LogoStatus = string.Empty;
        _branding.AdoptLogo(imported.RelativePath!, imported.OriginalName!);

        // The working copy decides whether the mark is shown with the new logo.
        OverlayEnabled = _branding.Overlay.Enabled;

        // Saved before the overlay cache is reset and the preview refreshed, so both read the new
        // logo from the saved settings rather than the old one.
        Save();
        BrandOverlayImageCache.Reset();
        RefreshLogo();
    }

    [RelayCommand]
    private void RemoveLogo()
    {
        // HasLogo is tested here too, so a command that runs without the button's enabled check
        // cannot clear an empty logo or save for no reason.
        if (!CanChange || !HasLogo) return;

        _branding.ClearLogo();
        OverlayEnabled = _branding.Overlay.Enabled; // clears the overlay with it

        // The logo is cleared from the working copy before the file is removed and the result
        // saved.
        LogoImporter.Remove(null);
        LogoStatus = string.Empty;

        Save();
        BrandOverlayImageCache.Reset();
        RefreshLogo();
    }

    // ---------------------------------------------------------------------
    // The waiting-screen name. The limit lives here so the character counter and the text box agree.
    // ---------------------------------------------------------------------

    [ObservableProperty] private string _displayName = string.Empty;

    [ObservableProperty] private bool _showOnHoldingScreen = true;

    [ObservableProperty] private bool _showOnControlWindow = true;

    /// <summary>
    /// Sixty characters, shared by the text box limit and the character counter.
    /// </summary>
    public int DisplayNameMaxLength => 60;

    // ---------------------------------------------------------------------
    // The corner mark.
    // ---------------------------------------------------------------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OverlayVisibleInPreview))]
    private bool _overlayEnabled;

    /// <summary>
    /// The mark cannot be shown without a logo, so the switch is off-limits until one is
    /// chosen. The reason sits underneath it, rather than the switch being silently inert.
    /// </summary>
    public bool CanEnableOverlay => HasLogo && CanChange;

    public string OverlayHint => HasLogo ? string.Empty : Wording.OverlayNeedsLogo;

    /// <summary>
    /// Whether the preview should draw the mark: it has to be both wanted _and_ present.
    /// Bound to <c>OverlayVisibleInPreview</c> rather than to the switch alone, so the
    /// preview represents the truth: nothing is shown when there is no logo to show.
    /// </summary>
    public bool OverlayVisibleInPreview => OverlayEnabled && LogoImage != null;

    public bool IsTopLeft
    {
        get => Corner == OverlayCorner.TopLeft;
        set { if (value) Corner = OverlayCorner.TopLeft; }
    }

    public bool IsTopRight
    {
        get => Corner == OverlayCorner.TopRight;
        set { if (value) Corner = OverlayCorner.TopRight; }
    }

    public bool IsBottomLeft
    {
        get => Corner == OverlayCorner.BottomLeft;
        set { if (value) Corner = OverlayCorner.BottomLeft; }
    }

    public bool IsBottomRight
    {
        get => Corner == OverlayCorner.BottomRight;
        set { if (value) Corner = OverlayCorner.BottomRight; }
    }

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsTopLeft))] [NotifyPropertyChangedFor(nameof(IsTopRight))]
    [NotifyPropertyChangedFor(nameof(IsBottomLeft))] [NotifyPropertyChangedFor(nameof(IsBottomRight))]
    private OverlayCorner _corner = OverlayCorner.BottomRight;

    /// <summary>
    /// The limits for size, fade and margin are read by the sliders; the setters below store
    /// whatever value arrives, without clamping.
    /// </summary>
    public double MinSizePercent => 3;

    public double MaxSizePercent => 15;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SizeLine))]
    private double _sizePercent = 12;

    public double MinOpacity => 0.15;

    public double MaxOpacity => 1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FadeLine))]
    private double _opacity = 0.6;

    public double MinMarginPercent => 1;

    public double MaxMarginPercent => 5;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MarginLine))]
    private double _marginPercent = 2;

    public string SizeLine => $"{SizePercent:0}%";

    /// <summary>
    /// Opacity is a fraction and is shown as a percentage, so 0.6 reads "60%".
    /// </summary>
    public string FadeLine => $"{Opacity * 100:0}%";

    public string MarginLine => $"{MarginPercent:0}%";

    // ---------------------------------------------------------------------
    // Change applied — every one of them saves the same way, and refuses during playback.
    // ---------------------------------------------------------------------

    partial void OnDisplayNameChanged(string value)
    {
        Persist(b => b.DisplayName = value);
        // A name change can come after a change in playback state, so the remove button's enabled
        // state is checked again here.
        OnPropertyChanged(nameof(CanRemoveLogo));
    }

    partial void OnShowOnHoldingScreenChanged(bool value)
        => Persist(b => b.ShowOnHoldingScreen = value);

    partial void OnShowOnControlWindowChanged(bool value)
        => Persist(b => b.ShowOnControlWindow = value);

    partial void OnOverlayEnabledChanged(bool value)
        => Persist(b => b.Overlay.Enabled = value && HasLogo);

    partial void OnCornerChanged(OverlayCorner value)
        => Persist(b => b.Overlay.Corner = value);

    partial void OnSizePercentChanged(double value)
        => Persist(b => b.Overlay.SizePercent = value);

    partial void OnOpacityChanged(double value)
        => Persist(b => b.Overlay.Opacity = value);

    partial void OnMarginPercentChanged(double value)
        => Persist(b => b.Overlay.MarginPercent = value);

    /// <summary>
    /// Applies a change to the working copy and saves it.
    ///
    /// <para>
    /// Two guards. While the panel itself is open the shell is idle, but <see cref="CanChange"/>
    /// stays the single test, so there is exactly one definition of "it is safe to change"
    /// and the tests cannot drift from the panel. And while the panel is filling itself from
    /// the saved settings it must not write at all — reading the current state has to leave
    /// the file exactly as it was.
    /// </para>
    /// </summary>
    private void Persist(Action<CustomerBranding> change)
    {
        // Both guards return before the change runs, so a refused edit leaves the working copy as
        // it was as well as the file, while the panel control keeps showing the new value.
        if (_loading || !CanChange) return;
        change(_branding);
        Save();
    }

    private void Save() => ShellBranding.Save(_branding);

    // ---------------------------------------------------------------------
    // Preview — the same file the wiring decodes, never re-derived here.
    // ---------------------------------------------------------------------

    private void RefreshLogo()
    {
        // The shared settings are reloaded first so LogoPath below reflects what was just saved.
        ShellBranding.Refresh();

        // Cleared at the start so a failed or missing load never leaves the previous logo in the
        // preview.
        LogoImage = null;

        if (!HasLogo)
        {
            LogoName = Wording.NoLogo;
            LogoDetail = string.Empty;
            NotifyLogoDependants();
            return;
        }

        // The stored original name comes first; "logo.png" is used only when none was kept.
        LogoName = _branding.LogoOriginalName ?? "logo.png";

        var path = ShellBranding.LogoPath;
        // A logo can be recorded while its file cannot be found; the name is still shown, with a
        // note that the file is missing.
        if (path == null)
        {
            LogoDetail = Wording.LogoMissing;
            NotifyLogoDependants();
            return;
        }

        try
        {
            // Decoded at its natural size for the preview and to read the dimensions.
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(path);
            // OnLoad reads the file in full during EndInit, so the file is not held open after
            // loading and a decode error is raised here, inside the try.
            image.CacheOption = BitmapCacheOption.OnLoad;
            // IgnoreImageCache reads a logo replaced at the same path again, not the cached earlier one.
            image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile | BitmapCreateOptions.IgnoreImageCache;
            image.EndInit();
            // Freezing makes the bitmap read-only so it can be shared across threads.
            image.Freeze();

            LogoImage = image;
            // The label always says PNG, whatever format the file was decoded from.
            LogoDetail = $"PNG · {image.PixelWidth} × {image.PixelHeight}";
        }
        catch (Exception ex)
        {
            // A file that cannot be decoded is logged and reported as missing, not thrown, so the
            // panel still opens.
            ErrorLog.WriteLine($"Branding logo could not be decoded: {ex.Message}");
            LogoDetail = Wording.LogoMissing;
        }

        NotifyLogoDependants();
    }

    private void NotifyLogoDependants()
    {
        OnPropertyChanged(nameof(HasLogo));
        OnPropertyChanged(nameof(CanRemoveLogo));
        OnPropertyChanged(nameof(CanEnableOverlay));
        OnPropertyChanged(nameof(OverlayHint));
        OnPropertyChanged(nameof(OverlayVisibleInPreview));
    }

    // ---------------------------------------------------------------------
    // The picture browser — a plain file picker.
    // ---------------------------------------------------------------------

    private static string? DefaultPickFile(string filter)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose a logo",
            Filter = filter,
            CheckFileExists = true,
            Multiselect = false,
        };

        // ShowDialog returns a nullable bool; anything but true, including closing the window,
        // counts as cancelled.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>The user-visible words of the panel, gathered so they are checked in one place.</summary>
    public static class Wording
    {
        public const string LogoHint = "PNG, JPEG, GIF, BMP or WebP. A transparent background looks best.";
        public const string NoLogo = "No logo chosen";
        public const string LogoMissing = "Logo file missing";
        public const string NameCaption = "Shown on the waiting screen in place of the Obdania name. Leave it blank to keep the Obdania name.";
        public const string OverlayNeedsLogo = "Choose a logo first.";
        public const string OverlayCaption = "A small mark in one corner of the photographs, and nothing else — never a message, never a name.";
        public const string MarginCaption = "How far the mark sits in from the corner. Most rooms never need this changed.";
    }
}
