/*
 * Shows a logo image over the control, placed and sized from BrandOverlaySettings. Apply loads the
 * settings when none are set and gets the image through BrandOverlayImageCache. It hides the mark
 * when the overlay is disabled or no image resolves. Reposition asks BrandOverlayGeometry for the
 * logo's rectangle whenever the control loads or resizes. FadeIn animates opacity up to the
 * configured value once per shown mark, and Hide resets that state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Fennotec.DisplayEngine.Models;
using Fennotec.DisplayEngine.Services;

namespace Fennotec.DisplayEngine.Controls
{
    public partial class BrandOverlay : UserControl
    {
        private BrandOverlaySettings _settings;
        /// <summary>
        /// Set when FadeIn starts and cleared by Hide, so each newly shown mark fades in once.
        /// </summary>
        private bool _hasFadedIn;

        public double FadeInSeconds { get; set; } = 0.25;

        public BrandOverlay()
        {
            InitializeComponent();
            // The rectangle depends on ActualWidth and ActualHeight, so it is recomputed on every
            // size change and on load.
            SizeChanged += (_, _) => Reposition();
            Loaded += (_, _) => Reposition();
        }

        public BrandOverlaySettings Settings
        {
            get => _settings;
            set
            {
                _settings = value;
                Apply();
            }
        }

        public bool IsShowingMark
            => LogoImage.Source != null && LogoImage.Visibility == Visibility.Visible;

        public OverlayCorner? ActiveCorner
            => IsShowingMark ? _settings?.Corner : null;

        public void Apply()
        {
            // Settings are loaded only when none were assigned; if loading yields null, the mark
            // is hidden.
            _settings ??= BrandOverlaySettings.Load();
            var s = _settings;
            if (s == null || !s.Enabled)
            {
                Hide();
                return;
            }

            var src = BrandOverlayImageCache.Resolve(s.ImagePath);
            if (src == null)
            {
                Hide();
                return;
            }

            LogoImage.Source = src;
            LogoImage.Visibility = Visibility.Visible;
            Reposition();
        }

        public void FadeIn()
        {
            if (_hasFadedIn || !IsShowingMark || _settings == null) return;
            _hasFadedIn = true;

            var target = _settings.Opacity;
            // A zero or negative FadeInSeconds falls back to 0.25 seconds.
            var seconds = FadeInSeconds > 0 ? FadeInSeconds : 0.25;

            var anim = new DoubleAnimation
            {
                From = 0,
                To = target,
                Duration = TimeSpan.FromSeconds(seconds),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            LogoImage.BeginAnimation(UIElement.OpacityProperty, anim);
        }

        private void Hide()
        {
            // The running animation is removed first, because an active animation would override
            // the local Opacity of 0.
            LogoImage.BeginAnimation(UIElement.OpacityProperty, null);
            LogoImage.Source = null;
            LogoImage.Opacity = 0;
            LogoImage.Visibility = Visibility.Collapsed;
            _hasFadedIn = false;
        }

        private void Reposition()
        {
            var s = _settings;
            if (s == null) return;

            // Pixel dimensions are needed for sizing, so a source that is not a BitmapSource
            // leaves the layout unchanged.
            if (LogoImage.Source is not System.Windows.Media.Imaging.BitmapSource bs)
                return;

            var rect = BrandOverlayGeometry.Compute(
                ActualWidth,
                ActualHeight,
                bs.PixelWidth,
                bs.PixelHeight,
                s);

            // A degenerate rectangle collapses the image but keeps its Source, so IsShowingMark
            // reads false until a later resize yields a usable size.
            if (rect.IsEmpty || rect.Width <= 0 || rect.Height <= 0)
            {
                LogoImage.Visibility = Visibility.Collapsed;
                return;
            }

            LogoImage.Visibility = Visibility.Visible;
            LogoImage.Width = rect.Width;
            LogoImage.Height = rect.Height;
            Canvas.SetLeft(LogoImage, rect.X);
            Canvas.SetTop(LogoImage, rect.Y);

            // Once faded in, a resize pins opacity to the setting and cancels any fade still
            // running.
            if (_hasFadedIn)
            {
                LogoImage.BeginAnimation(UIElement.OpacityProperty, null);
                LogoImage.Opacity = s.Opacity;
            }
        }
    }
}
