/*
 * Provides one-way WPF value converters that turn model enums, a file path and an integer offset
 * into help text, a Stretch value or an ImageSource for bindings. Each converter exposes a shared
 * static Instance for use from XAML, and every ConvertBack throws NotSupportedException. The image
 * converter loads the file completely, freezes the bitmap and hands it to ImageOrientation.Correct
 * with the same path. Input that does not match gives empty text, Stretch.Uniform or
 * DependencyProperty.UnsetValue instead of an exception.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Fennotec.DisplayEngine.Services;
using ImageOrientation = Fennotec.DisplayEngine.Services.ImageOrientation;

namespace Fennotec.DisplayEngine
{
    public class VideoInclusionModeToDescriptionConverter : IValueConverter
    {
        public static readonly VideoInclusionModeToDescriptionConverter Instance = new VideoInclusionModeToDescriptionConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Fennotec.DisplayEngine.Models.VideoInclusionMode mode;
            // Accepts either the enum itself or its name as a string. Enum.TryParse also accepts
            // numeric strings, so "7" can parse to an undefined value, which the switch's default
            // arm maps to empty text.
            if (value is Fennotec.DisplayEngine.Models.VideoInclusionMode m)
            {
                mode = m;
            }
            else if (value is string s && Enum.TryParse(s, out Fennotec.DisplayEngine.Models.VideoInclusionMode parsed))
            {
                mode = parsed;
            }
            else
            {
                // Null or unparsable input shows no description rather than failing the binding.
                return string.Empty;
            }

            return mode switch
            {
                Fennotec.DisplayEngine.Models.VideoInclusionMode.AlwaysInclude => "Videos are included silently when you add a folder.",
                Fennotec.DisplayEngine.Models.VideoInclusionMode.AskEachTime => "Asks each time you add a folder whether to include videos.",
                Fennotec.DisplayEngine.Models.VideoInclusionMode.NeverInclude => "Videos are excluded from every folder you add.",
                _ => string.Empty,
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class FilePathToImageSourceConverter : IValueConverter
    {
        public static readonly FilePathToImageSourceConverter Instance = new FilePathToImageSourceConverter();

        public ImagePreloader? Preloader { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Returning UnsetValue makes the binding fall back to its FallbackValue or the
            // property default, so no broken image is shown.
            if (value == null) return DependencyProperty.UnsetValue;
            var path = value.ToString();
            if (string.IsNullOrEmpty(path)) return DependencyProperty.UnsetValue;

            // Checking existence first keeps a missing file out of the exception path.
            if (!File.Exists(path)) return DependencyProperty.UnsetValue;

            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // A relative path makes this Uri constructor throw, which the catch below turns
                // into UnsetValue.
                bitmap.UriSource = new Uri(path, UriKind.Absolute);
                // OnLoad decodes the whole image during EndInit, so the file is not held open
                // after conversion.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                bitmap.EndInit();
                // Freezing makes the bitmap immutable, so it can be used across threads and shared
                // safely.
                bitmap.Freeze();

                return ImageOrientation.Correct(bitmap, path);
            }
            catch (Exception)
            {
                return DependencyProperty.UnsetValue;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class ImageScalingModeToStretchConverter : IValueConverter
    {
        public static readonly ImageScalingModeToStretchConverter Instance = new ImageScalingModeToStretchConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Fennotec.DisplayEngine.Models.ImageScalingMode mode)
            {
                // Undefined enum values fall to Uniform, matching the non-enum case below.
                return mode switch
                {
                    Fennotec.DisplayEngine.Models.ImageScalingMode.FitToScreen => Stretch.Uniform,
                    Fennotec.DisplayEngine.Models.ImageScalingMode.FillScreen => Stretch.UniformToFill,
                    Fennotec.DisplayEngine.Models.ImageScalingMode.ActualSize => Stretch.None,
                    _ => Stretch.Uniform,
                };
            }
            return Stretch.Uniform;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class FlowTileSizeHelpConverter : System.Windows.Data.IValueConverter
    {
        public static readonly FlowTileSizeHelpConverter Instance = new FlowTileSizeHelpConverter();

        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Input that is not an int, including null, is treated as 0 and gets the Auto text.
            var offset = value is int i ? i : 0;
            if (offset == 0)
                return "Auto picks a column count from your display width. Step up for larger tiles (fewer columns, like the old Grid layout) or down for smaller tiles (a denser masonry wall).";
            // A negative offset means fewer columns and larger tiles. For example, -2 gives "2
            // fewer columns", and -1 gives the singular "column".
            if (offset < 0)
            {
                int delta = -offset;
                return $"Larger tiles — {delta} fewer column{(delta == 1 ? "" : "s")} than Auto. Fewer columns means bigger images.";
            }
            // A positive offset adds columns. For example, 3 gives "3 more columns than Auto".
            return $"Smaller tiles — {offset} more column{(offset == 1 ? "" : "s")} than Auto, for a denser masonry wall.";
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotSupportedException();
        }
    }
}
