using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fennotec.DisplayEngine.Abstractions;
using Fennotec.DisplayEngine.Models;
using Fennotec.DisplayEngine.Services;

namespace Fennotec.DisplayEngine.ViewModels;

/// <summary>One slideshow window's state: its pool, the photo on screen, pause, zoom and the transition under way.</summary>
public partial class SlideshowViewModel : ObservableObject
{
    private readonly List<ImageItem> _images = new();
    private readonly DispatcherTimer _advanceTimer = new();
    private readonly DispatcherTimer _motionTimer = new() { Interval = TimeSpan.FromMilliseconds(15) };
    private readonly DispatcherTimer _hideControlsTimer = new();
    private readonly DateTime _startedAt = DateTime.Now;
    private readonly SortMode? _originalSortMode;
    private SortMode _sortMode;
    private int _currentIndex;
    private int _loadVersion;
    private bool _stopped;
    private bool _userStopMarked;

    // The change under way: its resolved style and direction, when the incoming photo arrived,
    // and the Ken Burns drift of the incoming and the outgoing photo.
    private TransitionStyle _style = TransitionStyle.None;
    private TransitionDirection _direction;
    private DateTime _shownAt;
    private (double X, double Y) _drift;
    private (double X, double Y) _outgoingDrift;
    private double _outgoingDriftAmount;

    /// <summary>A pool with no photo left (all videos filtered out, say) leaves <see cref="Images"/> empty; the manager refuses it.</summary>
    internal SlideshowViewModel(Guid id, SlideshowStartOptions options, SlideshowSettings settings)
    {
        Id = id;
        Settings = settings;
        _sortMode = options.OverrideSortMode ?? settings.DefaultSortMode;
        _originalSortMode = options.OriginalSortMode;
        Fill(options.Images);
        _currentIndex = options.StartingImage is { } start ? Math.Max(0, _images.IndexOf(start)) : 0;
        _isPaused = options.StartPaused;
        _showTimer = settings.ShowTimer;
        // Unattended windows never show their controls (see SlideshowWindow.IsUnattended).
        _showControls = !EngineServices.Shell.IsUnattended;
        _collageLayout = CollageSlideshowSettingsStore.Instance.DefaultLayout;
        OriginalMainSelection = options.OriginalSelection ?? new List<ImageItem>();
        OriginalMainFolder = options.OriginalFolder ?? new List<ImageItem>();

        _advanceTimer.Tick += (_, _) => Next();
        _motionTimer.Tick += (_, _) => StepMotion();
        _hideControlsTimer.Tick += (_, _) =>
        {
            _hideControlsTimer.Stop();
            ShowControls = false;
        };
    }

    public Guid Id { get; }

    public SlideshowSettings Settings { get; }

    /// <summary>The pool in play order.</summary>
    public IList<ImageItem> Images => _images;

    public IReadOnlyList<ImageItem> OriginalMainSelection { get; }

    public IReadOnlyList<ImageItem> OriginalMainFolder { get; }

    /// <summary>The collage wall as it was when collage mode was left, restored on return.</summary>
    public CollageWallState? CollageWallSnapshot { get; set; }

    /// <summary>The column count the flow wall last laid out.</summary>
    public int CollageFlowColumns { get; set; }

    /// <summary>Navigates to the photo at the index (clamped into the pool), with a transition.</summary>
    public int CurrentIndex
    {
        get => _currentIndex;
        set
        {
            if (_images.Count == 0 || value == _currentIndex) return;
            Show(Math.Clamp(value, 0, _images.Count - 1), value > _currentIndex ? TransitionDirection.Forward : TransitionDirection.Backward);
        }
    }

    public ImageItem? CurrentImage => _currentIndex < _images.Count ? _images[_currentIndex] : null;

    /// <summary>Whether the window's collage wall shows a photo; set by the wall it hosts.</summary>
    internal Func<ImageItem, bool>? WallShows { get; set; }

    /// <summary>The photo on screen in standard mode, the wall's photos in collage mode.</summary>
    internal bool Shows(ImageItem item) =>
        IsCollageMode ? WallShows?.Invoke(item) == true : CurrentImage?.FilePath == item.FilePath;

    [ObservableProperty]
    private bool _isPaused;

    [ObservableProperty]
    private bool _showControls;

    [ObservableProperty]
    private bool _showTimer;

    [ObservableProperty]
    private bool _isFullScreen;

    [ObservableProperty]
    private double _zoomLevel = 1.0;

    [ObservableProperty]
    private double _baseZoomLevel = 1.0;

    /// <summary>Where the change between the two layers stands; <see cref="TransitionMotion.Settled"/> at rest.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PrimaryLayerOpacity), nameof(SecondaryLayerOpacity))]
    private TransitionMotion _currentMotion = TransitionMotion.Settled;

    /// <summary>
    /// Whether the primary layer holds the incoming photo. A change brings the new photo in on the
    /// secondary layer, above the primary one, and moves it down to the primary layer once the
    /// change is over, so the photo at rest is always on the primary layer, the one zoom and pan act on.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PrimaryLayerOpacity), nameof(SecondaryLayerOpacity))]
    private bool _primaryLayerIsFront = true;

    [ObservableProperty]
    private ImageSource? _primaryLayerImage;

    [ObservableProperty]
    private ImageSource? _secondaryLayerImage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFlowCollage), nameof(IsCollageMode), nameof(IsStandardMode))]
    private SlideshowDisplayMode _displayMode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFlowCollage))]
    private CollageLayout _collageLayout;

    /// <summary>This window's own flow orientation; null follows the shared setting.</summary>
    [ObservableProperty]
    private FlowOrientation? _flowOrientationOverride;

    /// <summary>The premium-preview countdown shown on the pill; null hides the pill.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowPremiumCountdown))]
    private string? _premiumCountdown;

    /// <summary>Set once the free premium preview has run out in this window.</summary>
    [ObservableProperty]
    private bool _showUpsell;

    /// <summary>Collage, multi-monitor or a Pro transition: set by the manager's premium clock.</summary>
    public bool IsPremiumSlideshowSession { get; internal set; }

    public double PrimaryLayerOpacity => CurrentMotion.Opacity(PrimaryLayerIsFront);

    public double SecondaryLayerOpacity => CurrentMotion.Opacity(!PrimaryLayerIsFront);

    public bool IsCollageMode => DisplayMode == SlideshowDisplayMode.Collage;

    public bool IsStandardMode => !IsCollageMode;

    public bool IsFlowCollage => IsCollageMode && CollageLayout == CollageLayout.Flow;

    public bool ShowPremiumCountdown => PremiumCountdown != null;

    /// <summary>The current photo's path when it is animated; the window draws it on its AnimatedImage.</summary>
    public string? AnimatedImagePath => CurrentImage is { IsAnimated: true } item ? item.FilePath : null;

    /// <summary>The photo's name as <see cref="SlideshowSettings.FileDisplayFormat"/> asks, and its place in the pool.</summary>
    public string ImageInfoText => CurrentImage is { } item
        ? $"{DisplayName(item)}   {_currentIndex + 1} / {_images.Count}"
        : string.Empty;

    /// <summary>Raised to step the collage wall hosted in this window.</summary>
    public event Action<CollageWallStep>? CollageWallStepRequested;

    public event Action<ImageItem>? ImageRemovedFromPool;

    /// <summary>Puts the first photo on screen and starts advancing; the manager calls it once the window shows.</summary>
    internal void Start()
    {
        EngineServices.Settings.PropertyChanged += OnEngineSettingsChanged;
        if (ShowControls) ShowControlsTemporarily();
        Show(FreeFrom(_currentIndex), TransitionDirection.Forward);
    }

    /// <summary>Shows the controls, then hides them after <see cref="SlideshowSettings.ControlHideDelay"/> (at least 1 s).</summary>
    public void ShowControlsTemporarily()
    {
        ShowControls = true;
        _hideControlsTimer.Stop();
        _hideControlsTimer.Interval = TimeSpan.FromSeconds(Math.Max(1.0, Settings.ControlHideDelay));
        _hideControlsTimer.Start();
    }

    /// <summary>
    /// A stop the viewer asked for. A session watched for at least
    /// <see cref="ReviewPromptDecision.MinimumSessionSeconds"/> counts as completed and is the
    /// moment the review prompt may be asked for; never on an unattended screen.
    /// </summary>
    public void MarkUserInitiatedStop()
    {
        if (_userStopMarked) return;
        _userStopMarked = true;

        var settings = EngineServices.Settings;
        var completed = (DateTime.Now - _startedAt).TotalSeconds >= ReviewPromptDecision.MinimumSessionSeconds;
        if (completed) settings.ReviewPromptCompletedSessions++;
        if (EngineServices.Shell.IsUnattended
            || !ReviewPromptDecision.ShouldRequestReview(settings.ReviewPromptCompletedSessions, completed,
                settings.ReviewPromptShownCount, settings.ReviewPromptLastShownDate, DateTime.Now))
            return;

        settings.ReviewPromptShownCount++;
        settings.ReviewPromptLastShownDate = DateTime.Today;
        _ = EngineServices.Entitlements.RequestAppReviewAsync();
    }

    /// <summary>Drops the photo on screen from the pool (it went to the Recycle Bin) and moves on; an emptied pool stops the slideshow.</summary>
    public void RemoveCurrentImage()
    {
        if (CurrentImage is not { } removed) return;
        _images.RemoveAt(_currentIndex);
        ImageRemovedFromPool?.Invoke(removed);
        if (_images.Count == 0)
        {
            StopSlideshow();
            return;
        }
        Show(_currentIndex % _images.Count, TransitionDirection.Forward);
    }

    /// <summary>Leaves the collage for standard mode on the picked tile.</summary>
    public void DrillInToStandard(ImageItem item)
    {
        var index = _images.IndexOf(item);
        if (index < 0) return;
        SlideshowManager.Instance.ApplyMode(SlideshowDisplayMode.Standard, CollageLayout, this);
        Show(index, TransitionDirection.Forward);
    }

    /// <summary>The collage is about to show another photo: it counts as a view.</summary>
    public void CollageWillRevealImage() => EngineServices.Settings.IncrementSlideshowImageView();

    [RelayCommand]
    private void ReshuffleImages()
    {
        if (_images.Count == 0) return;
        Reorder(SortMode.Random);
        Show(0, TransitionDirection.Forward);
    }

    /// <summary>Stops the timers and has the manager close the window. Runs again from the window's OnClosed; the second run does nothing.</summary>
    [RelayCommand]
    private void StopSlideshow()
    {
        if (_stopped) return;
        _stopped = true;
        _advanceTimer.Stop();
        _motionTimer.Stop();
        _hideControlsTimer.Stop();
        EngineServices.Settings.PropertyChanged -= OnEngineSettingsChanged;
        SlideshowManager.Instance.StopSlideshow(Id);
    }

    /// <summary>The next photo; in collage mode the wall steps forward instead.</summary>
    internal void Next()
    {
        if (IsCollageMode)
        {
            CollageWallStepRequested?.Invoke(CollageWallStep.Forward);
            return;
        }
        if (_images.Count == 0) return;

        var next = _currentIndex + 1;
        if (next >= _images.Count)
        {
            // Without looping the slideshow rests on its last photo.
            if (!Settings.LoopSlideshow)
            {
                _advanceTimer.Stop();
                return;
            }
            if (Settings.ReshuffleOnLoop) Reorder(SortMode.Random);
            next = 0;
        }

        Show(FreeFrom(next), TransitionDirection.Forward);
    }

    /// <summary>With duplicate avoidance on, a photo another screen is showing is passed over.</summary>
    private int FreeFrom(int index)
    {
        for (var tries = 1; tries < _images.Count && SlideshowManager.Instance.IsShownElsewhere(this, _images[index]); tries++)
            index = (index + 1) % _images.Count;
        return index;
    }

    /// <summary>The previous photo; in collage mode the wall steps back instead.</summary>
    internal void Previous()
    {
        if (IsCollageMode)
        {
            CollageWallStepRequested?.Invoke(CollageWallStep.Back);
            return;
        }
        if (_images.Count == 0) return;

        var previous = _currentIndex - 1;
        if (previous < 0)
        {
            if (!Settings.LoopSlideshow) return;
            previous = _images.Count - 1;
        }
        Show(previous, TransitionDirection.Backward);
    }

    internal void RequestCollageStep(CollageWallStep step) => CollageWallStepRequested?.Invoke(step);

    /// <summary>Plays the pool in the next sort mode, keeping the photo on screen.</summary>
    internal void CycleSortMode()
    {
        var modes = Enum.GetValues<SortMode>();
        Reorder(modes[(Array.IndexOf(modes, _sortMode) + 1) % modes.Length]);
    }

    /// <summary>Plays the original selection again, or else the original folder.</summary>
    internal void ReturnToOriginalPool()
    {
        _images.Clear();
        _sortMode = _originalSortMode ?? _sortMode;
        Fill(OriginalMainSelection.Any() ? OriginalMainSelection : OriginalMainFolder);
        OnPropertyChanged(nameof(Images));
        if (_images.Count > 0) Show(0, TransitionDirection.Forward);
    }

    /// <summary>Restarts the advance clock so the photo on screen gets its whole duration.</summary>
    internal void RestartAdvanceTimer()
    {
        _advanceTimer.Stop();
        if (_stopped || IsPaused || !Settings.AutoAdvance || IsCollageMode || _images.Count < 2) return;
        _advanceTimer.Interval = TimeSpan.FromSeconds(Math.Max(1.0, Settings.DefaultDuration));
        _advanceTimer.Start();
    }

    partial void OnIsPausedChanged(bool value) => RestartAdvanceTimer();

    partial void OnDisplayModeChanged(SlideshowDisplayMode value) => RestartAdvanceTimer();

    /// <summary>
    /// Loads a photo off the UI thread: decoded (HEIC and RAW through Magick), turned upright and
    /// with the display filter baked in. A video gives its poster frame; a file that cannot be read gives null.
    /// </summary>
    internal static async Task<BitmapSource?> LoadImageAsync(ImageItem item, ImageFilter filter, int decodePixelWidth = 0)
    {
        try
        {
            var poster = item.IsVideo ? await VideoPreviewFrameExtractor.Shared.GetPreviewAsync(item.FilePath) : null;
            return await Task.Run(() =>
            {
                var bitmap = poster ?? HeicDecoder.TryDecodeImage(item.FilePath, decodePixelWidth);
                if (bitmap is null) return null;
                // Magick turns its own output upright; the system codec leaves EXIF orientation to us.
                if (poster is null && !HeicDecoder.RequiresMagickDecoding(item.FilePath))
                    bitmap = ImageOrientation.Correct(bitmap, item.FilePath);
                return FilteredBitmapFactory.Apply(bitmap, filter);
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SlideshowViewModel] Could not load {item.FilePath}: {ex.Message}");
            return null;
        }
    }

    private void Fill(IEnumerable<ImageItem> items)
    {
        var pool = items.Where(item => Settings.IncludeVideos || !item.IsVideo);
        // The free tier caps how many photos one slideshow holds.
        if (!EngineServices.Entitlements.IsPro)
            pool = pool.Take(EngineServices.Entitlements.FreeUserSlideshowLimit);
        _images.AddRange(Ordered(pool, _sortMode));
    }

    private void Reorder(SortMode mode)
    {
        var current = CurrentImage;
        _sortMode = mode;
        var ordered = Ordered(_images, mode);
        _images.Clear();
        _images.AddRange(ordered);
        _currentIndex = current is null ? 0 : _images.IndexOf(current);
        OnPropertyChanged(nameof(CurrentIndex));
        OnPropertyChanged(nameof(ImageInfoText));
    }

    /// <summary>
    /// Sequential keeps the order the host listed (a scan's order, a bundle's play order); the sort is
    /// stable, so items without an index keep the order they came in.
    /// </summary>
    private static List<ImageItem> Ordered(IEnumerable<ImageItem> items, SortMode mode) => mode switch
    {
        SortMode.Sequential => items.OrderBy(i => i.OriginalIndex).ToList(),
        SortMode.CreationDate => items.OrderBy(i => i.Metadata?.DateTaken ?? File.GetCreationTime(i.FilePath)).ToList(),
        SortMode.ModifiedDate => items.OrderBy(i => File.GetLastWriteTime(i.FilePath)).ToList(),
        _ => items.OrderBy(_ => Random.Shared.Next()).ToList(),
    };

    private string DisplayName(ImageItem item) => Settings.FileDisplayFormat switch
    {
        FileDisplayFormat.AbsolutePath => item.FilePath,
        FileDisplayFormat.RelativePath when item.RelativePath.Length > 0 => item.RelativePath,
        FileDisplayFormat.ParentPlusFilename when item.FolderName.Length > 0 => Path.Combine(item.FolderName, Path.GetFileName(item.FilePath)),
        _ => Path.GetFileName(item.FilePath),
    };

    private void OnEngineSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A new display filter is shown at once: the photo on screen is loaded again through it.
        if (e.PropertyName == nameof(ISettingsProvider.DisplayImageFilter) && _images.Count > 0)
            Show(_currentIndex, TransitionDirection.Forward);
    }

    /// <summary>
    /// Makes the photo at <paramref name="index"/> current, loads it and brings it in over the
    /// outgoing one. An animated photo is drawn by the window's AnimatedImage, so its layer stays empty.
    /// A load overtaken by a later navigation is dropped.
    /// </summary>
    private async void Show(int index, TransitionDirection direction)
    {
        if (_stopped) return;
        _currentIndex = index;
        OnPropertyChanged(nameof(CurrentIndex));
        OnPropertyChanged(nameof(CurrentImage));
        OnPropertyChanged(nameof(AnimatedImagePath));
        OnPropertyChanged(nameof(ImageInfoText));
        RestartAdvanceTimer();

        var item = _images[index];
        var version = ++_loadVersion;
        var image = item.IsAnimated ? null : await LoadImageAsync(item, EngineServices.Settings.DisplayImageFilter);
        if (version != _loadVersion || _stopped) return;

        EngineServices.Settings.IncrementSlideshowImageView();
        SecondaryLayerImage = image;
        PrimaryLayerIsFront = false;
        _style = Settings.TransitionStyle.Resolved(reduceMotion: !SystemParameters.ClientAreaAnimation);
        _direction = direction;
        _outgoingDrift = _drift;
        _outgoingDriftAmount = CurrentMotion.KenBurnsAmount;
        _drift = TransitionMotion.RandomKenBurnsVector();
        _shownAt = DateTime.Now;
        StepMotion();
        _motionTimer.Start();
    }

    /// <summary>
    /// One frame of the change: eased progress over <see cref="SlideshowSettings.TransitionDuration"/>;
    /// Ken Burns keeps drifting the photo over its whole time on screen.
    /// </summary>
    private void StepMotion()
    {
        var elapsed = (DateTime.Now - _shownAt).TotalSeconds;
        var duration = Settings.TransitionDuration;
        var progress = _style == TransitionStyle.None || duration <= 0 ? 1 : Math.Min(1, elapsed / duration);
        if (progress >= 1 && !PrimaryLayerIsFront)
        {
            // The change is over: the photo moves down to the primary layer, whose transforms match at rest.
            PrimaryLayerImage = SecondaryLayerImage;
            SecondaryLayerImage = null;
            PrimaryLayerIsFront = true;
        }

        if (_style != TransitionStyle.KenBurns)
        {
            CurrentMotion = progress >= 1 ? TransitionMotion.Settled : new TransitionMotion(_style, TransitionMotion.EaseInOut(progress), _direction);
            if (progress >= 1) _motionTimer.Stop();
            return;
        }

        var span = Settings.DefaultDuration + duration;
        var amount = TransitionMotion.KenBurnsAmountFor(elapsed, span);
        CurrentMotion = new TransitionMotion(_style, progress, _direction, _drift.X, _drift.Y, amount,
            _outgoingDrift.X, _outgoingDrift.Y, Math.Min(1, _outgoingDriftAmount + TransitionMotion.KenBurnsAmountFor(elapsed, span)));
        if (progress >= 1 && amount >= 1) _motionTimer.Stop();
    }
}
