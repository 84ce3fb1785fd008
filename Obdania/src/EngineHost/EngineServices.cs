using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Fennotec.DisplayEngine.Abstractions;
using Fennotec.DisplayEngine.Models;
using Fennotec.DisplayEngine.Services;
using Fennotec.DisplayEngine.ViewModels;

namespace Obdania.EngineHost;

/// <summary>
/// Entitlements for the ObdaNia host. Every premium property reports
/// unlimited and RequestPremiumPreview never asks for anything, so nothing
/// pops a modal over the unattended fullscreen surface.
/// </summary>
public sealed class LicensedEntitlementProvider : IEntitlementProvider
{
    public bool IsPro => true;

    /// <summary>
    /// Proceed without a prompt, so no modal is ever shown and owner is never used.
    /// </summary>
    public PremiumPreviewResult RequestPremiumPreview(PremiumFeature feature, Window? owner) => PremiumPreviewResult.Proceed;

    public double PremiumPreviewSecondsToday { get; set; }

    /// <summary>
    /// int.MaxValue removes the free-tier caps, so the limits can never be reached.
    /// </summary>
    public int FreeUserPremiumSecondsPerDay => int.MaxValue;

    public int FreeUserSlideshowLimit => int.MaxValue;

    /// <summary>
    /// Purchases report failure and open no store flow.
    /// </summary>
    public Task<bool> PurchaseMonthlyAsync() => Task.FromResult(false);
    public Task<bool> PurchaseAnnualAsync() => Task.FromResult(false);
    public Task RequestAppReviewAsync() => Task.CompletedTask;
}

public sealed class NoOpAnalyticsSink : IAnalyticsSink
{
    public void Track(string eventName, Dictionary<string, object>? properties = null)
    {
        // No analytics are collected on a venue unit.
    }
}

/// <summary>
/// Pure-memory <see cref="ISettingsProvider"/> for the host. Defaults are
/// chosen so the engine's keyboard tip and review prompts never fire on this
/// unit: the tip counts as seen and the review prompt as last shown at
/// DateTime.MaxValue.
///
/// DisplayImageFilter is the one mutable member that raises PropertyChanged
/// when it changes.
/// </summary>
public sealed class ShellSettingsProvider : ISettingsProvider, INotifyPropertyChanged
{
    private ImageFilter _displayImageFilter;

    public bool HasSeenKeyboardShortcutsTip { get; set; } = true;

    /// <summary>
    /// A last-shown date of MaxValue means no later date can ever count as due for a review.
    /// </summary>
    public DateTime? ReviewPromptLastShownDate { get; set; } = DateTime.MaxValue;

    public int ReviewPromptCompletedSessions { get; set; }

    public int ReviewPromptShownCount { get; set; }

    public void IncrementSlideshowEntryCount()
    {
        // Deliberate no-op: the entitlement provider always reports Pro, so
        // the count is never read.
    }

    public void IncrementSlideshowImageView()
    {
        // Deliberate no-op, same reasoning as IncrementSlideshowEntryCount.
    }

    /// <inheritdoc />
    public bool ShouldShowKeyboardShortcutsTip() => false;

    public ImageFilter DisplayImageFilter
    {
        get => _displayImageFilter;
        set
        {
            // An equal value returns early and raises no PropertyChanged.
            if (_displayImageFilter == value)
            {
                return;
            }

            _displayImageFilter = value;
            // CallerMemberName fills in "DisplayImageFilter".
            Raise();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Raise([System.Runtime.CompilerServices.CallerMemberName] string? property = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}

/// <summary>
/// <see cref="EngineServices.Shell"/>'s ObdaNia implementation: wraps a
/// composed <see cref="NullHostShell"/> and reports itself as unattended.
/// </summary>
public sealed class ObdaniaHostShell : IHostShell
{
    /// <summary>
    /// Every member except IsUnattended passes straight through to this instance.
    /// </summary>
    private readonly NullHostShell _base = new();

    public event Action<ImageItem>? ImageDeleted
    {
        // Subscribers attach to the wrapped shell, so its events reach them directly.
        add => _base.ImageDeleted += value;
        remove => _base.ImageDeleted -= value;
    }

    /// <inheritdoc />
    public ContextMenu CreateImageContextMenu(ImageItem imageItem, SlideshowViewModel slideshowViewModel) =>
        _base.CreateImageContextMenu(imageItem, slideshowViewModel);
    public void ShowSlideshowQuickSettings(SlideshowViewModel viewModel, Window? owner) =>
        _base.ShowSlideshowQuickSettings(viewModel, owner);
    public void Notify(HostNotification notification) => _base.Notify(notification);

    /// <summary>Unattended venue desktops: no MessageBox/registration prompt ever lands on them.</summary>
    public bool IsUnattended => true;
}
