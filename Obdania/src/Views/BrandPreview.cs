/*
 * Builds a Grid with two layers, a sample photo and a canvas holding one logo image on top of it.
 * Every dependency property shares a change callback that calls Reposition, and so does
 * SizeChanged, so the logo rectangle is always recomputed from the current ActualWidth and
 * ActualHeight. Reposition maps the corner through PresetMapper and takes its rectangle from
 * BrandOverlayGeometry.Compute. It hides the logo when there is no bitmap, when visibility is off,
 * or when the computed box has no area.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Fennotec.DisplayEngine.Services;
using Obdania.Configuration;
using Obdania.Diagnostics;
using Obdania.Presets;

namespace Obdania.Views;

/// <summary>
/// Preview of the wall's logo overlay: placement comes from
/// <see cref="BrandOverlayGeometry.Compute"/>, so the customer sees the real
/// position over a sample image. Size/corner/margin/opacity changes
/// re-position the logo immediately.
/// </summary>
public sealed class BrandPreview : Grid
{
    public static readonly DependencyProperty LogoSourceProperty =
        Register<ImageSource?>(nameof(LogoSource), null);
    public static readonly DependencyProperty CornerProperty =
        Register(nameof(Corner), OverlayCorner.BottomRight);
    public static readonly DependencyProperty SizePercentProperty =
        Register(nameof(SizePercent), 12.0);
    public static readonly DependencyProperty MarginPercentProperty =
        Register(nameof(MarginPercent), 2.0);
    public static readonly DependencyProperty MarkOpacityProperty =
        Register(nameof(MarkOpacity), 0.6);
    /// <summary>
    /// Defaults to false, so nothing is drawn until a binding turns the logo on.
    /// </summary>
    public static readonly DependencyProperty IsMarkVisibleProperty =
        Register(nameof(IsMarkVisible), false);

    private readonly Image _sample;
    private readonly Canvas _canvas;
    private readonly Image _mark;

    public BrandPreview()
    {
        // UniformToFill crops the sample when its aspect differs from the control's, and clipping
        // keeps the overflow from drawing past the edges.
        ClipToBounds = true;
        SnapsToDevicePixels = true;
        _sample = new Image { Stretch = Stretch.UniformToFill, Source = LoadSample() };
        // Fill is right here because Compute already decides both width and height; the image
        // stretches to exactly that box.
        _mark = new Image { Stretch = Stretch.Fill };
        RenderOptions.SetBitmapScalingMode(_mark, BitmapScalingMode.HighQuality);
        _canvas = new Canvas();
        _canvas.Children.Add(_mark);
        // The sample goes in first and the canvas second, so the logo always draws over the photo.
        Children.Add(_sample);
        Children.Add(_canvas);
        SizeChanged += (_, _) => Reposition();
    }

    public ImageSource? LogoSource
    {
        get => (ImageSource?)GetValue(LogoSourceProperty);
        set => SetValue(LogoSourceProperty, value);
    }

    public OverlayCorner Corner
    {
        get => (OverlayCorner)GetValue(CornerProperty);
        set => SetValue(CornerProperty, value);
    }

    public double SizePercent
    {
        get => (double)GetValue(SizePercentProperty);
        set => SetValue(SizePercentProperty, value);
    }

    public double MarginPercent
    {
        get => (double)GetValue(MarginPercentProperty);
        set => SetValue(MarginPercentProperty, value);
    }

    public double MarkOpacity
    {
        get => (double)GetValue(MarkOpacityProperty);
        set => SetValue(MarkOpacityProperty, value);
    }

    public bool IsMarkVisible
    {
        get => (bool)GetValue(IsMarkVisibleProperty);
        set => SetValue(IsMarkVisibleProperty, value);
    }

    /// <summary>
    /// T is inferred from the default, and that inferred type becomes the registered property type.
    /// Defaults must therefore match the property exactly, for example 12.0 rather than 12 for
    /// SizePercent, or the double cast in the getter fails.
    /// </summary>
    private static DependencyProperty Register<T>(string name, T defaultValue) =>
        DependencyProperty.Register(name, typeof(T), typeof(BrandPreview),
            new FrameworkPropertyMetadata(defaultValue, (d, _) => ((BrandPreview)d).Reposition()));

    private void Reposition()
    {
        // Only a BitmapSource supplies the PixelWidth and PixelHeight that Compute needs, so any
        // other ImageSource hides the logo.
        if (LogoSource is not BitmapSource logo || !IsMarkVisible)
        {
            _mark.Visibility = Visibility.Collapsed;
            return;
        }

        Rect rect = BrandOverlayGeometry.Compute(
            ActualWidth, ActualHeight,
            logo.PixelWidth, logo.PixelHeight,
            PresetMapper.EngineCornerFor(Corner),
            SizePercent, MarginPercent);
        // Guards against an empty or zero-sized result, which would otherwise give the Image
        // invalid or useless dimensions.
        if (rect.IsEmpty || rect.Width <= 0 || rect.Height <= 0)
        {
            _mark.Visibility = Visibility.Collapsed;
            return;
        }

        _mark.Source = logo;
        _mark.Width = rect.Width;
        _mark.Height = rect.Height;
        _mark.Opacity = MarkOpacity;
        _mark.Visibility = Visibility.Visible;
        // The canvas fills the Grid, so rect.X and rect.Y are offsets from the preview's top-left
        // corner.
        Canvas.SetLeft(_mark, rect.X);
        Canvas.SetTop(_mark, rect.Y);
    }

    private static ImageSource? LoadSample()
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri("pack://application:,,,/Branding/preview-sample.jpg");
            // OnLoad reads the whole resource during EndInit, and Freeze makes the bitmap
            // immutable so it can be shared across threads.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception ex)
        {
            // On failure the sample layer stays empty, but the logo overlay still works on its
            // own.
            ErrorLog.WriteLine($"Branding preview sample unavailable: {ex.Message}");
            return null;
        }
    }
}
