/*
 * Starts one slideshow per chosen screen on a shared slideshow manager and passes the manager's
 * live-slideshow count on to listeners. Start applies the plan's presets, then creates a slideshow
 * with the same items on each target screen and switches it to collage if the plan asks for that.
 * It returns how many slideshows were actually created. The constructor subscribes to the
 * manager's PropertyChanged and only Dispose unsubscribes, so until Dispose the manager's event
 * keeps a reference to this session.
 */
using System.ComponentModel;
using Fennotec.DisplayEngine.Models;
using Fennotec.DisplayEngine.Services;
using Fennotec.DisplayEngine.ViewModels;
using Obdania.Presets;
using Screen = System.Windows.Forms.Screen;

namespace Obdania.Services;

/// <summary>Hands the resolved library to the device display engine for the selected displays.</summary>
public sealed class EngineSlideshowSession : ISlideshowSession, IDisposable
{
    private readonly SlideshowManager _manager;
    private bool _disposed;

    public EngineSlideshowSession()
        : this(SlideshowManager.Instance)
    {
    }

    public EngineSlideshowSession(SlideshowManager manager)
    {
        _manager = manager ?? throw new ArgumentNullException(nameof(manager));
        _manager.PropertyChanged += OnManagerPropertyChanged;
    }

    public int LiveCount => _manager.ActiveSlideshowCount;

    /// <summary>Raised when the number of live slideshows changes.</summary>
    public event Action? LiveCountChanged;

    public int Start(IReadOnlyList<ImageItem> items, EnginePlan plan)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(plan);

        PresetMapper.Apply(plan);

        // Without every-screen mode only the primary screen is used, falling back to the first
        // entry in AllScreens when there is no primary.
        var screens = plan.UseEveryScreen
            ? Screen.AllScreens.ToList()
            : new List<Screen> { Screen.PrimaryScreen ?? Screen.AllScreens[0] };

        var started = 0;
        foreach (var screen in screens)
        {
            var options = new SlideshowStartOptions
            {
                Images = items.ToList(),
                AllFolderImages = items.ToList(),
                OverrideSortMode = PresetMapper.SortModeFor(plan.Order),
                // Unattended playback has to begin by itself.
                StartPaused = false,
            };

            var id = _manager.CreateSlideshow(options, screen, interactive: true);
            // An empty id means no slideshow was created on this screen, so it is skipped and not
            // counted; two screens with one failure returns 1.
            if (id == Guid.Empty)
                continue;

            started++;
            if (plan.Mode == SlideshowDisplayMode.Collage)
                _manager.EnterCollage(id, plan.Layout);
        }

        return started;
    }

    public void StopAll()
    {
        _manager.StopAllSlideshows();
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        _manager.PropertyChanged -= OnManagerPropertyChanged;
        LiveCountChanged = null;
    }

    private void OnManagerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SlideshowManager.ActiveSlideshowCount))
            return;

        LiveCountChanged?.Invoke();
    }
}
