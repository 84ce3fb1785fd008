/*
 * Runs the export dialog's state. The constructor fills in defaults for any collaborator left null
 * and picks the first ready removable drive, or else the Desktop, as the destination. Each change
 * of destination starts a background refresh. It estimates the bundle size, inspects the folder
 * and builds notices, and only the newest refresh may publish its results. The export command
 * turns the current media, config and folder into a write request and runs the writer on the
 * thread pool. Progress comes back to the UI, and the outcome is turned into result text. A
 * successful export ends configuration for good.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fennotec.DisplayEngine.Bundles;
using Fennotec.DisplayEngine.Models;
using Ookii.Dialogs.Wpf;
using Obdania.Configuration;
using Obdania.Services.Bundles;

namespace Obdania.ViewModels;

/// <summary>
/// Drives the export-bundle dialog: where the stick is, how big the photo set is, whether it fits there,
/// the folder it is written to, and how that went. It delegates the work to
/// <see cref="ObdaniaBundleExport"/>, <see cref="BundleSizeEstimator"/>, <see cref="BundleExportCapacity"/> and <see cref="BundleWriter"/>.
/// </summary>
public partial class ExportBundleViewModel : ObservableObject
{
    public const string FinishedHeadline = "Ready. The stick will play this slideshow on its own.";

    /// <summary>
    /// Never null after construction: a null list becomes empty, so the export can't start.
    /// </summary>
    private readonly IReadOnlyList<ImageItem> _media;
    private readonly ShellConfig _config;
    private readonly string? _playerPayloadDirectory;
    /// <summary>
    /// These collaborators default in the constructor when null, so every call site can invoke them
    /// without a null check.
    /// </summary>
    private readonly Func<string, BundleDestinationInfo> _inspectDestination;
    private readonly Action<string>? _onExportStarted;
    private readonly Action? _onExportFinished;
    private readonly Func<BundleWriteRequest, IProgress<BundleWriteProgress>, CancellationToken, BundleWriteResult> _write;
    private readonly Func<string, string> _destinationNotice;

    /// <summary>
    /// The identity of this source marks the newest refresh; older refreshes compare against it and
    /// drop their results.
    /// </summary>
    private CancellationTokenSource? _estimateCts;
    private CancellationTokenSource? _exportCts;
    private BundleSizeEstimate? _estimate;
    /// <summary>
    /// Null before the first estimate and after a failed one. RefreshCanExport treats null as not
    /// blocking.
    /// </summary>
    private ExportCapacityAssessment? _assessment;

    /// <param name="destinationNotice">Builds the inline note about what is already at a destination folder, or null for the default.</param>
    public ExportBundleViewModel(
        IReadOnlyList<ImageItem> media,
        ShellConfig config,
        string? playerPayloadDirectory = null,
        Func<string, BundleDestinationInfo>? inspectDestination = null,
        Action<string>? onExportStarted = null,
        Action? onExportFinished = null,
        Func<BundleWriteRequest, IProgress<BundleWriteProgress>, CancellationToken, BundleWriteResult>? write = null,
        Func<string, string>? destinationNotice = null)
    {
        _media = media ?? Array.Empty<ImageItem>();
        _config = config ?? throw new ArgumentNullException(nameof(config));
        // If no directory is passed and Locate finds none, HasPlayerPayload stays false and
        // refreshes never run.
        _playerPayloadDirectory = playerPayloadDirectory ?? BundlePlayerPayload.Locate();
        _inspectDestination = inspectDestination ?? BundleDestination.Inspect;
        _onExportStarted = onExportStarted;
        _onExportFinished = onExportFinished;
        _write = write ?? ((request, progress, token) => BundleWriter.Write(request, progress, token));
        // The default notice describes the folder against a freshly suggested bundle name.
        _destinationNotice = destinationNotice ?? (directory => ObdaniaBundleExport.DescribeDestination(directory, ObdaniaBundleExport.SuggestName()));

        RemovableDrives = new ObservableCollection<RemovableDriveOption>(FindRemovableDrives());
        HasPlayerPayload = _playerPayloadDirectory != null;
        NoPlayerNotice = HasPlayerPayload
            ? string.Empty
            : "The built-in player isn't part of this installation, so nothing can be exported right now.";
        // This goes through the generated setter, so a change from the empty default runs
        // OnDestinationDirectoryChanged and starts an estimate here. A later InitializeAsync
        // cancels and replaces that estimate.
        DestinationDirectory = RemovableDrives.Count > 0
            ? RemovableDrives[0].RootPath
            : Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
    }

    /// <summary>Drives that look removable, for the "available drives" picker.</summary>
    public ObservableCollection<RemovableDriveOption> RemovableDrives { get; }

    /// <summary>Whether the built-in player ships with this installation. When false nothing can be exported.</summary>
    public bool HasPlayerPayload { get; }

    /// <summary>True while the export is being configured (before it has finished).</summary>
    public bool IsConfiguring => !IsFinished;

    /// <summary>The explanation shown when <see cref="HasPlayerPayload"/> is false.</summary>
    public string NoPlayerNotice { get; }

    /// <summary>The folder a finished export was written to, when there is one.</summary>
    public string? ExportedBundlePath { get; private set; }

    /// <summary>True once an export has been written. False after cancelling or failing.</summary>
    public bool Completed { get; private set; }

    /// <summary>Start the background size/capacity estimate.</summary>
    public async Task InitializeAsync() => await RefreshEstimateAsync();

    [ObservableProperty] private string _destinationDirectory = string.Empty;
    [ObservableProperty] private string _sizeText = string.Empty;
    [ObservableProperty] private string _noticeText = string.Empty;
    [ObservableProperty] private bool _hasNotice;
    [ObservableProperty] private bool _noticeBlocked;
    [ObservableProperty] private string _replaceNoticeText = string.Empty;
    [ObservableProperty] private bool _hasReplaceNotice;
    [ObservableProperty] private bool _isExporting;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsConfiguring))] private bool _isFinished;
    [ObservableProperty] private string _finishedDestinationText = string.Empty;
    [ObservableProperty] private string _progressText = string.Empty;
    [ObservableProperty] private double _progressFraction;
    [ObservableProperty] private bool _progressIndeterminate;
    /// <summary>
    /// Raises CanExecuteChanged on ExportCommand so the bound button follows every change of this
    /// flag.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ExportCommand))] private bool _canExport;
    [ObservableProperty] private string _resultText = string.Empty;

    /// <summary>
    /// Fire-and-forget. RefreshEstimateAsync catches the failures of its background work itself.
    /// </summary>
    partial void OnDestinationDirectoryChanged(string value) => _ = RefreshEstimateAsync();

    private async Task RefreshEstimateAsync()
    {
        // After an export has started or finished, the size and notices stay frozen on what was
        // shown.
        if (IsExporting || IsFinished || !HasPlayerPayload)
            return;

        // The token only stops Task.Run from starting the work. A delegate already running isn't
        // interrupted, so stale results are rejected later by the identity check.
        _estimateCts?.Cancel();
        var cts = new CancellationTokenSource();
        _estimateCts = cts;

        SizeText = "Calculating size…";
        BundleSizeEstimate? estimate = null;
        BundleDestinationInfo? destination = null;
        string? destinationNotice = null;
        // Captured once so the estimate, inspection and notice all describe the same folder, even
        // if the user picks another meanwhile.
        var destinationDirectory = DestinationDirectory;
        try
        {
            await Task.Run(() =>
            {
                estimate = BundleSizeEstimator.Estimate(_media.Where(i => i?.FilePath != null).Select(i => i.FilePath!).ToList(), true, _playerPayloadDirectory);
                destination = _inspectDestination(destinationDirectory);
                destinationNotice = _destinationNotice(destinationDirectory);
            }, cts.Token);
        }
        catch (OperationCanceledException)
        {
            // The work never started, so the newer refresh that cancelled it is left to set the
            // text.
            return;
        }
        catch (Exception ex)
        {
            // A newer refresh owns the text; otherwise the earlier folder's assessment and notices
            // no longer describe the chosen one and are dropped.
            if (!ReferenceEquals(_estimateCts, cts))
                return;
            _assessment = null;
            HasNotice = NoticeBlocked = HasReplaceNotice = false;
            SizeText = "Couldn't read the library: " + ex.Message;
            RefreshCanExport();
            return;
        }

        // Discards results from a refresh that was superseded while its work ran.
        if (cts.Token.IsCancellationRequested || !ReferenceEquals(_estimateCts, cts) || estimate == null || destination == null)
            return;

        _estimate = estimate;
        _assessment = BundleExportCapacity.Evaluate(estimate, destination, false);
        // For 3 photos and 2 videos the text reads "About … (3 photos, 2 videos). … free there."
        // With 1 photo and no video it reads "(1 photo)". The free-space part appears only when
        // the destination exists.
        SizeText = $"About {BundleExportCapacity.FormatBytes(estimate.TotalBytes)} " +
                   $"({estimate.ImageCount:N0} photo{(estimate.ImageCount == 1 ? "" : "s")}" +
                   (estimate.VideoCount > 0 ? $", {estimate.VideoCount:N0} video{(estimate.VideoCount == 1 ? "" : "s")}" : "") + "). " +
                   (destination.Exists ? BundleExportCapacity.FormatBytes(destination.AvailableFreeBytes) + " free there." : string.Empty);
        NoticeText = _assessment.Text;
        // A notice is shown whenever the assessment carries any message; blocked severity only
        // changes how it is styled.
        HasNotice = _assessment.Messages.Count > 0;
        NoticeBlocked = _assessment.Severity == ExportCapacitySeverity.Blocked;
        ReplaceNoticeText = destinationNotice ?? string.Empty;
        HasReplaceNotice = !string.IsNullOrEmpty(destinationNotice);
        RefreshCanExport();
    }

    /// <summary>
    /// Export is allowed when CanStartExport agrees and the assessment doesn't explicitly forbid
    /// it. With 5 items, a player present, no export running and no assessment yet, the result is
    /// true.
    /// </summary>
    private void RefreshCanExport() => CanExport = ObdaniaBundleExport.CanStartExport(false, IsExporting || IsFinished, _media.Count > 0, HasPlayerPayload) && _assessment?.CanExport != false;

    [RelayCommand]
    private void ChooseDestination()
    {
        var dialog = new VistaFolderBrowserDialog
        {
            Description = "Choose where to save the slideshow",
            UseDescriptionForTitle = true,
            SelectedPath = DestinationDirectory
        };
        // Only a confirmed choice changes the folder, and that assignment triggers a fresh
        // estimate.
        if (dialog.ShowDialog() == true)
            DestinationDirectory = dialog.SelectedPath;
    }

    [RelayCommand]
    private void SelectDrive(string? rootPath)
    {
        // Blank paths from the picker are ignored, so the current destination and its estimate
        // stay.
        if (!string.IsNullOrWhiteSpace(rootPath))
            DestinationDirectory = rootPath;
    }

    [RelayCommand(CanExecute = nameof(CanExport))]
    private async Task Export()
    {
        // Guards against re-entry, because the command can be invoked before its CanExecute state
        // is refreshed.
        if (IsExporting || !CanExport)
            return;

        var options = new ObdaniaExportOptions
        {
            DestinationDirectory = DestinationDirectory,
            PlayerPayloadDirectory = _playerPayloadDirectory
        };
        // Built before any state changes, so if request creation throws, the dialog is left as it
        // was.
        var request = ObdaniaBundleExport.CreateRequest(_media, _config, options, AppVersion());

        IsExporting = true;
        // Disables the command at once, before the first await.
        RefreshCanExport();
        ProgressIndeterminate = true;
        ProgressFraction = 0;
        ProgressText = "Starting…";
        ResultText = string.Empty;
        _onExportStarted?.Invoke(request.BundleFolderName);

        _exportCts = new CancellationTokenSource();
        var token = _exportCts.Token;
        // Progress captures the UI synchronization context here, so ReportProgress runs on the UI
        // thread even though the writer runs on the thread pool.
        var progress = new Progress<BundleWriteProgress>(ReportProgress);

        BundleWriteResult? result = null;
        try
        {
            // Cancelling the token either prevents the start or is observed by the writer. The
            // writer may throw or return a Cancelled result, and both cases are handled below.
            result = await Task.Run(() => _write(request, progress, token), token);
        }
        catch (OperationCanceledException)
        {
            ResultText = "Export cancelled. Nothing was left behind.";
        }
        catch (Exception ex)
        {
            ResultText = "The export didn't finish: " + ex.Message;
        }
        finally
        {
            // Runs on success, cancellation and failure, so the started callback is always paired
            // with the finished one.
            IsExporting = false;
            _onExportFinished?.Invoke();
            RefreshCanExport();
        }

        // Null means an exception was caught and ResultText already explains it.
        if (result == null)
            return;

        if (!result.Succeeded)
        {
            // A writer that reports cancellation through its result gets the same text as one that
            // throws.
            ResultText = result.ErrorCode == BundleWriteErrorCode.Cancelled
                ? "Export cancelled. Nothing was left behind."
                : ObdaniaBundleExport.DescribeFailure(result);
            return;
        }

        ExportedBundlePath = result.BundlePath;
        Completed = true;
        FinishedDestinationText = "Saved in " + result.BundlePath + ".";
        ResultText = ObdaniaBundleExport.SummarizeResult(result);
        // Set last, after the result text, so the finished view appears fully populated. It also
        // blocks later refreshes and exports.
        IsFinished = true;
        RefreshCanExport();
    }

    [RelayCommand]
    private void CancelExport()
    {
        if (IsExporting)
        {
            ProgressText = "Stopping…";
            // "Stopping…" stays until the next progress report or the final result replaces it.
            _exportCts?.Cancel();
        }
    }

    private void ReportProgress(BundleWriteProgress progress)
    {
        if (progress == null)
            return;

        // With no known total, the bar turns indeterminate and the fraction keeps its last value.
        ProgressIndeterminate = progress.Total <= 0;
        // For example 150 of 200 gives 0.75. The clamp keeps it at 1.0 if Completed ever exceeds
        // Total.
        if (progress.Total > 0)
            ProgressFraction = Math.Min(1.0, progress.Completed / (double)progress.Total);

        // Manifest writing and finalizing share one label. Any other phase falls back to
        // "Exporting".
        var phase = progress.Phase switch
        {
            BundleWritePhase.Scanning => "Looking at the photos",
            BundleWritePhase.Hashing => "Checking the photos",
            BundleWritePhase.WritingDerivatives => "Preparing photos",
            BundleWritePhase.CopyingOriginals => "Copying originals",
            BundleWritePhase.CopyingPlayer => "Adding the player",
            BundleWritePhase.WritingManifest => "Finishing up",
            BundleWritePhase.Finalizing => "Finishing up",
            _ => "Exporting"
        };
        // For example "Copying originals — 1,200 of 3,400", using the current culture's digit
        // grouping. Without a total it reads "Adding the player...".
        ProgressText = progress.Total > 0
            ? $"{phase} — {progress.Completed:N0} of {progress.Total:N0}"
            : phase + "...";
    }

    /// <summary>
    /// Lists only removable drives that are ready. Each is labelled "Label (root)", or by its root
    /// alone when the volume label is blank.
    /// </summary>
    private static IEnumerable<RemovableDriveOption> FindRemovableDrives()
    {
        try
        {
            return DriveInfo.GetDrives()
                .Where(d => d.DriveType == DriveType.Removable && d.IsReady)
                .Select(d => new RemovableDriveOption(
                    d.RootDirectory.FullName,
                    string.IsNullOrWhiteSpace(d.VolumeLabel) ? d.RootDirectory.FullName : d.VolumeLabel + " (" + d.RootDirectory.FullName + ")"))
                .ToList();
        }
        catch
        {
            // Any failure while enumerating drives yields an empty list, so the destination falls
            // back to the Desktop.
            return Array.Empty<RemovableDriveOption>();
        }
    }

    private static string AppVersion()
    {
        // Uses the first three version components, such as 2.4.1. A missing version or any
        // exception gives "0.0.0".
        try { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0"; }
        catch { return "0.0.0"; }
    }
}
