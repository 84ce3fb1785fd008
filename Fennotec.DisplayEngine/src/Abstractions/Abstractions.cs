using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Fennotec.DisplayEngine.Models;
using Fennotec.DisplayEngine.Services;
using Fennotec.DisplayEngine.ViewModels;

namespace Fennotec.DisplayEngine.Abstractions;

/// <summary>
/// The single gate point for premium features. Free vs PRO is decided here and nowhere else; the
/// engine never hard-codes a Pro check.
/// </summary>
public interface IEntitlementProvider
{
    /// <summary>True once the user has purchased Rando PRO. Controls whether premium features run for real.</summary>
    bool IsPro { get; }

    /// <summary>Today's cumulative premium-preview seconds granted to a free user. Rolled daily by the host.</summary>
    double PremiumPreviewSecondsToday { get; set; }

    /// <summary>The free-tier daily premium-preview budget, in seconds.</summary>
    int FreeUserPremiumSecondsPerDay { get; }

    /// <summary>The free-tier cap on image slots per slideshow.</summary>
    int FreeUserSlideshowLimit { get; }

    /// <summary>Present the standard premium-preview upgrade prompt for <paramref name="feature"/>.</summary>
    PremiumPreviewResult RequestPremiumPreview(PremiumFeature feature, Window? owner);

    /// <summary>Starts the monthly-subscription purchase. <see langword="true"/> when PRO is active afterwards.</summary>
    Task<bool> PurchaseMonthlyAsync();

    /// <summary>Starts the annual-subscription purchase. <see langword="true"/> when PRO is active afterwards.</summary>
    Task<bool> PurchaseAnnualAsync();

    /// <summary>Asks the platform for its native in-context review prompt. Never navigates the user to the store.</summary>
    Task RequestAppReviewAsync();
}

/// <summary>The answer to a premium-preview prompt.</summary>
public enum PremiumPreviewResult
{
    /// <summary>The feature may run.</summary>
    Proceed,

    /// <summary>The feature must not run.</summary>
    Blocked
}

/// <summary>Fire-and-forget analytics. Sinks never block the caller, throw, or receive free-text user content.</summary>
public interface IAnalyticsSink
{
    /// <summary>Records a named event with its primitive properties.</summary>
    void Track(string eventName, Dictionary<string, object?>? properties = null);
}

/// <summary>
/// The engine's own settings <i>source</i>. The engine reads its own keys from here and never touches the
/// host's stores. By having the engine own its view model, it stops owning the umbrella settings state.
/// </summary>
public interface ISettingsProvider : INotifyPropertyChanged
{
    /// <summary>The ambient display filter applied to every image. Never baked into cache, queue, or device output.</summary>
    ImageFilter DisplayImageFilter { get; set; }

    /// <summary>Counts one slideshow entry. Drives the once-ever keyboard-shortcut hint.</summary>
    void IncrementSlideshowEntryCount();

    /// <summary>Counts one image view within the session.</summary>
    void IncrementSlideshowImageView();

    /// <summary>
    /// Reports and consumes the keyboard-shortcut hint decision: <c>true</c> exactly once, on the first
    /// slideshow entry, and only until it has been seen.
    /// </summary>
    bool ShouldShowKeyboardShortcutsTip();

    /// <summary>Whether the keyboard-shortcut hint has already been shown (or opted out of).</summary>
    bool HasSeenKeyboardShortcutsTip { get; set; }

    /// <summary>The cumulative count of normal slideshow endings the in-app review prompt weighs.</summary>
    int ReviewPromptCompletedSessions { get; set; }

    /// <summary>How many times Rando has already asked for a rating, so the prompt can stop piling on.</summary>
    int ReviewPromptShownCount { get; set; }

    /// <summary>The local date of the last prompt, so the cooldown is per calendar day.</summary>
    DateTime? ReviewPromptLastShownDate { get; set; }
}

/// <summary>The slideshow code's route to the host's modal surfaces and its notifications.</summary>
public interface IHostShell
{
    /// <summary>Whether the host is in unattended/scripted mode. Engine work that must not show UI consults this.</summary>
    bool IsUnattended => false;

    /// <summary>Notifies the host that an image was deleted from disk, so it can evict caches and shrink selections.</summary>
    event Action<ImageItem>? ImageDeleted;

    /// <summary>Builds the per-image context menu, or <see langword="null"/> when the host has no such menu.</summary>
    ContextMenu? CreateImageContextMenu(ImageItem imageItem, SlideshowViewModel slideshowViewModel);

    /// <summary>Presents the host's quick-settings popup for a running slideshow.</summary>
    void ShowSlideshowQuickSettings(SlideshowViewModel viewModel, Window owner);

    /// <summary>Posts a best-effort, non-blocking user-facing notification.</summary>
    void Notify(HostNotification notification);
}

/// <summary>Where a <see cref="HostNotification"/> sits in the host's visual language.</summary>
public enum HostNotificationKind
{
    /// <summary>Styled as the host's error treatment.</summary>
    Error,

    /// <summary>Styled as the host's success/confirmation treatment.</summary>
    Success
}

/// <summary>
/// What the engine asks the host to present — notifications that must happen even off the UI surfaces
/// where the notifier lives.
/// </summary>
public sealed class HostNotification
{
    /// <summary>Creates a notification.</summary>
    public HostNotification(HostNotificationKind kind, string title, string message)
    {
        // Stores the arguments as given; a null title or message is not rejected here, so callers
        // that format or display these strings must not pass null.
        Kind = kind;
        Title = title;
        Message = message;
    }

    /// <summary>The visual treatment.</summary>
    public HostNotificationKind Kind { get; }

    /// <summary>Short title (e.g. "Export failed", "Export encrypted").</summary>
    public string Title { get; }

    /// <summary>Detail sentence.</summary>
    public string Message { get; }

    /// <summary>A failure notification.</summary>
    public static HostNotification Error(string title, string message) => new(HostNotificationKind.Error, title, message);

    /// <summary>A confirmation notification.</summary>
    public static HostNotification Success(string title, string message) => new(HostNotificationKind.Success, title, message);

    /// <inheritdoc />
    public override string ToString() => $"{Kind}: {Title} — {Message}";
}

// ---------------------------------------------------------------------------
// Null / in-memory implementations (safe fallbacks; the host installs real ones).
// ---------------------------------------------------------------------------

/// <summary>A provider that is always free (never PRO) and offers no purchase. Safe fallback.</summary>
public sealed class NullEntitlementProvider : IEntitlementProvider
{
    /// <inheritdoc />
    public bool IsPro => false;

    /// <inheritdoc />
    public PremiumPreviewResult RequestPremiumPreview(PremiumFeature feature, Window? owner) => PremiumPreviewResult.Proceed;

    /// <inheritdoc />
    public double PremiumPreviewSecondsToday { get; set; }

    /// <inheritdoc />
    public int FreeUserPremiumSecondsPerDay => 600;

    /// <inheritdoc />
    public int FreeUserSlideshowLimit => 25;

    /// <inheritdoc />
    public Task<bool> PurchaseMonthlyAsync() => Task.FromResult(false);

    /// <inheritdoc />
    public Task<bool> PurchaseAnnualAsync() => Task.FromResult(false);

    /// <inheritdoc />
    public Task RequestAppReviewAsync() => Task.CompletedTask;
}

/// <summary>A sink that discards every event. Safe fallback for tests/library consumers.</summary>
public sealed class NullAnalyticsSink : IAnalyticsSink
{
    /// <inheritdoc />
    public void Track(string eventName, Dictionary<string, object?>? properties = null)
    {
    }
}

/// <summary>An in-memory settings provider. Safe fallback.</summary>
public sealed class InMemorySettingsProvider : ISettingsProvider, INotifyPropertyChanged
{
    /// <summary>
    /// Backing fields live only for the lifetime of this instance, so every count and flag starts
    /// at zero or false and is lost when the provider is replaced or reset.
    /// </summary>
    private ImageFilter _displayImageFilter;
    private bool _hasSeenKeyboardShortcutsTip;
    private int _slideshowEntryCount;
    private int _slideshowImageViews;

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <inheritdoc />
    public ImageFilter DisplayImageFilter
    {
        // Only this property raises PropertyChanged; the other settings on this provider change
        // silently, so bindings to them will not refresh.
        get => _displayImageFilter;
        // The equality guard keeps listeners from firing when the same filter is assigned again,
        // which avoids redundant re-renders.
        set { if (_displayImageFilter == value) return; _displayImageFilter = value; OnPropertyChanged(); }
    }

    /// <inheritdoc />
    public void IncrementSlideshowEntryCount() => _slideshowEntryCount++;

    /// <inheritdoc />
    public void IncrementSlideshowImageView() => _slideshowImageViews++;

    /// <inheritdoc />
    public bool ShouldShowKeyboardShortcutsTip()
    {
        if (_hasSeenKeyboardShortcutsTip || _slideshowEntryCount != 1) return false;
        // Consumed here, so the tip is reported once.
        _hasSeenKeyboardShortcutsTip = true;
        return true;
    }

    /// <inheritdoc />
    public bool HasSeenKeyboardShortcutsTip { get => _hasSeenKeyboardShortcutsTip; set => _hasSeenKeyboardShortcutsTip = value; }

    /// <inheritdoc />
    public int ReviewPromptCompletedSessions { get; set; }

    /// <inheritdoc />
    public int ReviewPromptShownCount { get; set; }

    /// <inheritdoc />
    public DateTime? ReviewPromptLastShownDate { get; set; }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so a setter can call this with no
    /// argument and listeners still receive the right property name.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

/// <summary>A host that presents nothing. Safe fallback; a real host installs its own.</summary>
public sealed class NullHostShell : IHostShell
{
    /// <inheritdoc />
    public ContextMenu? CreateImageContextMenu(ImageItem imageItem, SlideshowViewModel slideshowViewModel) => null;

    /// <inheritdoc />
    public event Action<ImageItem>? ImageDeleted { add { } remove { } }

    /// <inheritdoc />
    public void ShowSlideshowQuickSettings(SlideshowViewModel viewModel, Window owner)
    {
    }

    /// <inheritdoc />
    public void Notify(HostNotification notification)
    {
    }

    /// <inheritdoc />
    public bool IsUnattended => false;
}
