/*
 * Shows the full-screen waiting screen. The constructor first fills in the brand profile's name
 * and holding line, then replaces the name, and adds a logo, from whatever
 * HoldingBrandingSource.Provider returns. Any exception during that lookup or the logo load is
 * reported through LogFailure and leaves the logo collapsed. PlaceOn sizes the window to one
 * screen's pixel bounds in WPF units, and App calls it before Show.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using Obdania.Branding;

namespace Obdania.Views;

public partial class HoldingWindow : Window
{
    public HoldingWindow()
    {
        this.InitializeComponent();

        // Profile defaults are set first, so this text stays if there is no provider, it returns
        // null, or it throws.
        this.BrandText.Text = BrandProfile.Current.Name;
        this.HoldingText.Text = BrandProfile.Current.HoldingLine;

        this.ApplyCustomerBranding();
    }

    private void ApplyCustomerBranding()
    {
        try
        {
            var branding = HoldingBrandingSource.Provider?.Invoke();
            if (branding is null)
            {
                return;
            }

            var snapshot = branding.Value;

            // The name is applied before the logo loads, so a failed logo still leaves the
            // customer's name in place.
            this.BrandText.Text = snapshot.EffectiveName;

            var logoPath = snapshot.LogoPath;
            if (logoPath is null)
            {
                return;
            }

            var image = new BitmapImage();
            image.BeginInit();
            // Uri requires an absolute path here; a relative one throws and lands in the catch
            // below.
            image.UriSource = new Uri(logoPath);
            // OnLoad reads the whole file at EndInit, so the file is not held open, and Freeze
            // makes the image immutable.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();

            this.BrandLogo.Source = image;
            this.BrandLogo.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            var message = "Holding-screen logo could not be shown: " + ex.Message;
            HoldingBrandingSource.LogFailure?.Invoke(message);
            this.BrandLogo.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Places this window on <paramref name="screen"/> and
    /// covers the whole screen.
    /// WPF works in device-independent pixels, so we convert.
    /// </summary>
    public void PlaceOn(System.Windows.Forms.Screen screen)
    {
        var b = screen.Bounds;

        // The DPI scale is taken from the main window, or from this window if there is none, and
        // the same scale is used for every screen. Without a presentation source it falls back to
        // 1.0. For example, a 3840-pixel-wide screen at scale 1.5 gives a Width of 2560.
        var presentation = PresentationSource.FromVisual(
            Application.Current.MainWindow ?? this);

        var dpiX = presentation?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
        var dpiY = presentation?.CompositionTarget?.TransformToDevice.M22 ?? 1.0;

        // A zero or negative scale would make the division meaningless, so it is forced to 1.0.
        if (dpiX <= 0)
        {
            dpiX = 1.0;
        }

        if (dpiY <= 0)
        {
            dpiY = 1.0;
        }

        this.Left = b.Left / dpiX;
        this.Top = b.Top / dpiY;
        this.Width = b.Width / dpiX;
        this.Height = b.Height / dpiY;

        // Manual placement makes WPF use the Left and Top set above instead of centring the
        // window.
        this.WindowStartupLocation = WindowStartupLocation.Manual;
        this.Topmost = true;
    }
}
