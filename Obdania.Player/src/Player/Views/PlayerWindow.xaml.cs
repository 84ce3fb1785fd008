/*
 * Shows one full-screen slide at a time, either a still image or a muted video, and forwards the
 * video element's end and failure as its own events. PlaceOn pins the window to one screen's
 * bounds, converted from device pixels to DIPs. The brand overlay is applied and faded in once the
 * window has loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Fennotec.DisplayEngine.Models;

namespace Obdania.Player.Views;

public partial class PlayerWindow : Window
{
    public PlayerWindow()
    {
        InitializeComponent();
        VideoPlayer.MediaEnded += (_, _) => MediaEnded?.Invoke();
        VideoPlayer.MediaFailed += (_, _) => MediaFailed?.Invoke();
        Loaded += (_, _) =>
        {
            CustomerBrandOverlay.Apply();
            CustomerBrandOverlay.FadeIn();
        };
    }

    public event Action? MediaEnded;
    public event Action? MediaFailed;

    /// <summary>
    /// Pins this window to a screen's full bounds (device pixels → DIPs via the main
    /// window's DPI). Each window names its own screen.
    /// </summary>
    public void PlaceOn(System.Windows.Forms.Screen screen)
    {
        var rect = screen.Bounds;
        // The scale comes from the main window when there is one, else from this window; it falls
        // back to 1 without a presentation source. Example: a 1920 px wide screen at M11 = 1.5
        // gives Width 1280.
        var source = PresentationSource.FromVisual(Application.Current.MainWindow ?? this);
        var dpiX = source?.CompositionTarget?.TransformToDevice.M11 ?? 1;
        var dpiY = source?.CompositionTarget?.TransformToDevice.M22 ?? 1;
        // A zero or negative scale is replaced by 1 so the divisions below stay finite.
        if (dpiX <= 0) dpiX = 1;
        if (dpiY <= 0) dpiY = 1;
        Left = rect.Left / dpiX;
        Top = rect.Top / dpiY;
        Width = rect.Width / dpiX;
        Height = rect.Height / dpiY;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Topmost = true;
    }

    public void ShowStill(string absolutePath)
    {
        // The video is stopped and its source cleared before the photo appears, so it no longer
        // plays behind the still.
        VideoPlayer.Stop();
        VideoPlayer.Source = null;
        VideoPlayer.Visibility = Visibility.Collapsed;
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad decodes the whole file during EndInit, so the file is not held open. Freeze makes
        // the bitmap read-only.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri(absolutePath, UriKind.Absolute);
        bitmap.EndInit();
        bitmap.Freeze();
        PhotoImage.Source = bitmap;
        PhotoImage.Visibility = Visibility.Visible;
    }

    public void ShowVideo(string absolutePath)
    {
        PhotoImage.Visibility = Visibility.Collapsed;
        VideoPlayer.IsMuted = true;
        VideoPlayer.Volume = 0;
        VideoPlayer.Source = new Uri(absolutePath, UriKind.Absolute);
        // Rewinding to zero makes a repeated path start from the beginning.
        VideoPlayer.Position = TimeSpan.Zero;
        VideoPlayer.Visibility = Visibility.Visible;
        VideoPlayer.Play();
    }

    public void PauseVideo() => VideoPlayer.Pause();
    public void ResumeVideo() => VideoPlayer.Play();
}
