using System.Windows;
using System.Windows.Interop;
using WinForms = System.Windows.Forms;
using Obdania.Branding;

namespace Obdania.Views;

public partial class HoldingWindow : Window
{
    public HoldingWindow()
    {
        InitializeComponent();
        // Stock brand text is set first so that every early return below keeps it.
        BrandText.Text = BrandProfile.Current.Name;
        HoldingText.Text = BrandProfile.Current.HoldingLine;
        ApplyCustomerBranding();
    }

    /// <summary>
    /// Shows the customer's own name and logo on the hold screen when a
    /// branding record is available. A missing, unreadable, or logo-less
    /// record falls back cleanly to the stock hold screen.
    /// </summary>
    private void ApplyCustomerBranding()
    {
        try
        {
            // A missing provider, or a provider returning null, leaves the stock hold screen.
            if (HoldingBrandingSource.Provider?.Invoke() is not { } snapshot)
            {
                return;
            }

            // The customer name stays even if the logo below fails to load.
            BrandText.Text = snapshot.EffectiveName;
            if (snapshot.LogoPath is not { } logoPath)
            {
                return;
            }

            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            // Uri requires an absolute path; a relative one throws and is handled by the catch
            // below.
            bitmap.UriSource = new Uri(logoPath);
            // OnLoad reads the file fully in EndInit, so decode errors land in this try and the
            // file is not held open.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();
            BrandLogo.Source = bitmap;
            BrandLogo.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            string message = $"Holding-screen logo could not be shown: {ex.Message}";
            HoldingBrandingSource.LogFailure?.Invoke(message);
            // Only the logo is hidden; the name already set stays.
            BrandLogo.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Positions the hold card on the display it stands in for. WPF windows are
    /// DPI-aware while the screens are Win32 pixels, so dividing through the
    /// device-to-DIP transform makes the card fill the screen at any scale.
    /// </summary>
    public void PlaceOn(WinForms.Screen screen)
    {
        System.Drawing.Rectangle bounds = screen.Bounds;
        PresentationSource? presentation =
            PresentationSource.FromVisual(Application.Current.MainWindow ?? this);
        double scaleX = presentation?.CompositionTarget?.TransformToDevice.M11 ?? 1d;
        double scaleY = presentation?.CompositionTarget?.TransformToDevice.M22 ?? 1d;
        // Guards against dividing by zero or a negative scale.
        if (scaleX <= 0) scaleX = 1d;
        if (scaleY <= 0) scaleY = 1d;

        // At 150% (M11 = 1.5), a 1920x1080 screen at Left 1920 becomes Left 1280 and 1280x720
        // DIPs.
        Left = bounds.Left / scaleX;
        Top = bounds.Top / scaleY;
        Width = bounds.Width / scaleX;
        Height = bounds.Height / scaleY;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Topmost = true;
    }
}
