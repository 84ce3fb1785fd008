using System.Windows;
using System.Windows.Shell;

namespace Fennotec.DisplayEngine.Services;

/// <summary>
/// Service for managing taskbar progress bar during long operations
/// </summary>
public class TaskbarProgressService
{
    /// <summary>
    /// Lazy creates the single instance once, even when several threads ask for it first.
    /// </summary>
    private static readonly Lazy<TaskbarProgressService> _instance = new(() => new TaskbarProgressService());
    public static TaskbarProgressService Instance => _instance.Value;

    private System.Windows.Window? _mainWindow;
    private TaskbarItemInfo? _taskbarInfo;
    private readonly object _lock = new();
    private int _activeOperations = 0;

    private TaskbarProgressService() { }

    /// <summary>
    /// Initialize the service with the main window
    /// </summary>
    public void Initialize(System.Windows.Window mainWindow)
    {
        _mainWindow = mainWindow;

        // Ensure TaskbarItemInfo exists
        if (_mainWindow.TaskbarItemInfo == null)
        {
            // Later calls all act on this TaskbarItemInfo, so it is created here when the window
            // has none.
            _mainWindow.TaskbarItemInfo = new TaskbarItemInfo();
        }

        _taskbarInfo = _mainWindow.TaskbarItemInfo;
    }

    /// <summary>
    /// Set progress value (0.0 to 1.0)
    /// </summary>
    public void SetProgress(double value)
    {
        if (_taskbarInfo == null) return;

        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            // ProgressValue is clamped to the 0 to 1 range here; the other setters pass their
            // ratios through unclamped.
            _taskbarInfo.ProgressValue = Math.Max(0, Math.Min(1, value));
            // The value alone does not show when the state is None, so the bar is switched to
            // Normal but an Indeterminate, Paused or Error state is kept.
            if (_taskbarInfo.ProgressState == TaskbarItemProgressState.None)
            {
                _taskbarInfo.ProgressState = TaskbarItemProgressState.Normal;
            }
        });
    }

    /// <summary>
    /// Set the progress state (None, Indeterminate, Normal, Error, Paused)
    /// </summary>
    public void SetState(TaskbarItemProgressState state)
    {
        if (_taskbarInfo == null) return;

        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            _taskbarInfo.ProgressState = state;
        });
    }

    /// <summary>
    /// Start an operation and set progress bar to indeterminate state
    /// </summary>
    public void StartIndeterminate(string operationName = "")
    {
        lock (_lock)
        {
            // The count goes up even before Initialize, so an early start is still counted for the
            // Complete that follows it.
            _activeOperations++;
        }

        if (_taskbarInfo == null) return;

        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            _taskbarInfo.ProgressState = TaskbarItemProgressState.Indeterminate;
        });
    }

    /// <summary>
    /// Start an operation with normal progress state
    /// </summary>
    public void StartProgress(double initialValue = 0.0)
    {
        lock (_lock)
        {
            _activeOperations++;
        }

        if (_taskbarInfo == null) return;

        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            _taskbarInfo.ProgressState = TaskbarItemProgressState.Normal;
            _taskbarInfo.ProgressValue = initialValue;
        });
    }

    /// <summary>
    /// Update scan progress: (filesScanned, totalFiles)
    /// </summary>
    public void UpdateScanProgress(int filesScanned, int? totalFiles = null)
    {
        if (_taskbarInfo == null) return;

        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            // A zero or missing total falls through to the open-ended curve, so the division below
            // never divides by zero.
            if (totalFiles.HasValue && totalFiles.Value > 0)
            {
                _taskbarInfo.ProgressState = TaskbarItemProgressState.Normal;
                _taskbarInfo.ProgressValue = (double)filesScanned / totalFiles.Value;
            }
            else if (filesScanned > 0)
            {
                // For scans without a known total, show normal progress that approaches 100% as files are scanned
                _taskbarInfo.ProgressState = TaskbarItemProgressState.Normal;
                // With no known total the value approaches but never reaches 1.0. For example, 100
                // files gives 1 - 1/2 = 0.5, 300 files gives 0.75 and 900 files gives 0.9.
                _taskbarInfo.ProgressValue = 1.0 - (1.0 / (1 + filesScanned / 100.0));
            }
            else
            {
                _taskbarInfo.ProgressState = TaskbarItemProgressState.Indeterminate;
            }
        });
    }

    /// <summary>
    /// Update thumbnail progress
    /// </summary>
    public void UpdateThumbnailProgress(int thumbnailsGenerated, int totalThumbnails)
    {
        if (_taskbarInfo == null || totalThumbnails <= 0) return;

        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            _taskbarInfo.ProgressState = TaskbarItemProgressState.Normal;
            _taskbarInfo.ProgressValue = (double)thumbnailsGenerated / totalThumbnails;
        });
    }

    /// <summary>
    /// Complete the current operation
    /// </summary>
    public void Complete()
    {
        lock (_lock)
        {
            // The count never goes below zero, so extra Complete or Error calls are harmless to
            // the count.
            if (_activeOperations > 0)
                _activeOperations--;
        }

        if (_taskbarInfo == null) return;

        System.Windows.Application.Current.Dispatcher.Invoke(async () =>
        {
            // Briefly show 100% before clearing
            _taskbarInfo.ProgressState = TaskbarItemProgressState.Normal;
            _taskbarInfo.ProgressValue = 1.0;

            // Awaiting inside Invoke returns control to the dispatcher, so Invoke does not wait
            // out the delay and Complete returns before the bar is cleared.
            await Task.Delay(1000);

            // Only clear if no operations are active
            lock (_lock)
            {
                // An operation started during the delay raises the count above zero, so the
                // finished state is left for that operation to replace.
                if (_activeOperations == 0)
                {
                    Clear();
                }
            }
        });
    }

    /// <summary>
    /// Set error state
    /// </summary>
    public void Error(string errorMessage = "")
    {
        lock (_lock)
        {
            if (_activeOperations > 0)
                _activeOperations--;
        }

        if (_taskbarInfo == null) return;

        System.Windows.Application.Current.Dispatcher.Invoke(async () =>
        {
            _taskbarInfo.ProgressState = TaskbarItemProgressState.Error;
            _taskbarInfo.ProgressValue = 1.0;

            await Task.Delay(2000);

            // As in Complete, the bar clears only when no operation started during the two-second
            // error display.
            lock (_lock)
            {
                if (_activeOperations == 0)
                {
                    Clear();
                }
            }
        });
    }

    /// <summary>
    /// Set paused state
    /// </summary>
    public void Pause()
    {
        if (_taskbarInfo == null) return;

        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            _taskbarInfo.ProgressState = TaskbarItemProgressState.Paused;
        });
    }

    /// <summary>
    /// Resume from paused state
    /// </summary>
    public void Resume()
    {
        if (_taskbarInfo == null) return;

        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            _taskbarInfo.ProgressState = TaskbarItemProgressState.Normal;
        });
    }

    /// <summary>
    /// Clear progress bar (set to None)
    /// </summary>
    public void Clear()
    {
        lock (_lock)
        {
            // Clear resets the count to zero whatever it was, so calling it while other operations
            // run makes their later Complete calls find nothing to decrement.
            _activeOperations = 0;
        }

        if (_taskbarInfo == null) return;

        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            _taskbarInfo.ProgressState = TaskbarItemProgressState.None;
            _taskbarInfo.ProgressValue = 0;
        });
    }

    /// <summary>
    /// Quick method for batch operations with progress tracking
    /// </summary>
    public void ReportBatchProgress(int completed, int total, string operationName = "")
    {
        if (_taskbarInfo == null || total <= 0) return;

        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            _taskbarInfo.ProgressState = TaskbarItemProgressState.Normal;
            _taskbarInfo.ProgressValue = (double)completed / total;
        });
    }
}
