/*
 * Renders a preset as a fixed-size thumbnail sketch that a Viewbox scales to fit. Changes to the
 * preset, to the thumbnail sequence, or to the contents of an observable thumbnail collection each
 * trigger a full redraw from scratch. The redraw snapshots the thumbnails, picks one of three
 * fixed layouts from the preset's mode and layout, and fills each tile by cycling through the
 * pictures, falling back to a flat placeholder when there are none.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Fennotec.DisplayEngine.Models;
using Obdania.Presets;

namespace Obdania.Views;

// Draws a preset as a small sketch of its layout, the frames within it filled
// with the given pictures when there are some to show.
public sealed class PresetPreview : UserControl
{
    public static readonly DependencyProperty PresetProperty =
        DependencyProperty.Register(
            nameof(Preset),
            typeof(DisplayPreset),
            typeof(PresetPreview),
            new PropertyMetadata(null, OnVisualInputChanged));

    public static readonly DependencyProperty ThumbnailsProperty =
        DependencyProperty.Register(
            nameof(Thumbnails),
            typeof(IEnumerable<ImageSource>),
            typeof(PresetPreview),
            new PropertyMetadata(null, OnThumbnailsChanged));

    private static readonly Brush Placeholder = new SolidColorBrush(Color.FromRgb(52, 46, 38));
    private static readonly Brush PrintBorder = new SolidColorBrush(Color.FromRgb(238, 232, 221));
    private static readonly Brush FrameEdge = new SolidColorBrush(Color.FromRgb(58, 51, 42));

    /// <summary>
    /// Every placement below is in these units; for example, DrawSingle's 168-wide tile at x 36
    /// leaves 36 on each side.
    /// </summary>
    private const double CanvasWidth = 240;
    private const double CanvasHeight = 128;

    private readonly Canvas _canvas;

    public PresetPreview()
    {
        _canvas = new Canvas
        {
            Width = CanvasWidth,
            Height = CanvasHeight,
            ClipToBounds = true
        };

        // The canvas is drawn in fixed coordinates; the viewbox scales the whole
        // composition uniformly to any size.
        Content = new Viewbox { Stretch = Stretch.Uniform, Child = _canvas };

        // Covers a preview whose properties were set before it was shown; redrawing again on load
        // is harmless because Rebuild starts by clearing the canvas.
        Loaded += (_, _) => Rebuild();
    }

    public DisplayPreset? Preset
    {
        get => (DisplayPreset?)GetValue(PresetProperty);
        set => SetValue(PresetProperty, value);
    }

    public IEnumerable<ImageSource>? Thumbnails
    {
        get => (IEnumerable<ImageSource>?)GetValue(ThumbnailsProperty);
        set => SetValue(ThumbnailsProperty, value);
    }

    private static void OnVisualInputChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((PresetPreview)d).Rebuild();
    }

    private static void OnThumbnailsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var preview = (PresetPreview)d;

        // ObservableCollections notify their own changes; bindings that construct a
        // new collection are caught by the dependency handler itself.
        if (e.OldValue is INotifyCollectionChanged oldCollection)
        {
            // Detaching first stops a replaced collection from still triggering redraws of this
            // preview.
            CollectionChangedEventManager.RemoveHandler(oldCollection, preview.OnCollectionChanged);
        }

        if (e.NewValue is INotifyCollectionChanged newCollection)
        {
            // A weak subscription, so a long-lived collection does not keep a discarded preview alive.
            CollectionChangedEventManager.AddHandler(newCollection, preview.OnCollectionChanged);
        }

        preview.Rebuild();
    }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        Rebuild();
    }

    private void Rebuild()
    {
        // Every redraw discards all earlier elements, so repeated calls never stack tiles.
        _canvas.Children.Clear();

        // With no preset, the canvas stays empty whatever thumbnails are set.
        if (Preset is not { } preset)
        {
            return;
        }

        // Copying into a list gives the drawing methods indexed access and a count, and enumerates
        // the sequence only once per redraw.
        var images = new List<ImageSource>();
        if (Thumbnails is not null)
        {
            images.AddRange(Thumbnails);
        }

        // Mode is checked before layout, so a Standard preset always gets the single frame
        // whatever its layout value.
        if (preset.Mode == SlideshowDisplayMode.Standard)
        {
            DrawSingle(images);
        }
        else if (preset.Layout == CollageLayout.Scatter)
        {
            DrawScatter(images);
        }
        else
        {
            DrawFlow(images);
        }
    }

    private void DrawSingle(IReadOnlyList<ImageSource> images)
    {
        Add(Tile(images, 0, 168, 104), x: 36, y: 12, angle: 0);
    }

    private void DrawFlow(IReadOnlyList<ImageSource> images)
    {
        // Four columns at staggered positions, cut off by the canvas edges.
        double[][] heights = [[40, 62, 44], [58, 38, 52], [46, 54, 42], [62, 40, 56]];
        // These negative tops start each column above the canvas; with ClipToBounds the first and
        // last tiles are cut off at the edges.
        double[] tops = [-8, -22, -14, -4];

        var imageIndex = 0;
        for (var column = 0; column < 4; column++)
        {
            // Columns are 60 apart and tiles 54 wide, leaving a 6-unit gutter; the last column
            // ends at 234, inside the 240 width.
            var x = column * 60.0;
            var y = tops[column];

            foreach (var height in heights[column])
            {
                Add(Tile(images, imageIndex++, width: 54, height: height), x, y, angle: 0);
                // The 6 added here matches the horizontal gutter; in column 0 the tiles start at
                // -8, 38 and 106, and the last one runs past 128 and is clipped.
                y += height + 6;
            }
        }
    }

    private void DrawScatter(IReadOnlyList<ImageSource> images)
    {
        // Fixed, slightly rotated placements that suggest a freeform scatter.
        (double x, double y, double width, double height, double angle)[] placements =
        [
            (14, 22, 92, 68, -9),
            (118, 12, 84, 62, 7),
            (60, 54, 96, 66, 3),
            (150, 60, 76, 58, -5)
        ];

        // The index keeps rising across placements, so the four prints take successive pictures,
        // wrapping when there are fewer.
        var imageIndex = 0;
        foreach (var (x, y, width, height, angle) in placements)
        {
            // A light print border around each photo, deeper at the bottom.
            var print = new Border
            {
                Width = width,
                Height = height,
                Background = PrintBorder,
                Padding = new Thickness(4, 4, 4, 9),
                Child = Tile(images, imageIndex++, width - 8, height - 13)
            };

            // The whole print, border included, is rotated, so photo and frame tilt together.
            Add(print, x, y, angle);
        }
    }

    private static FrameworkElement Tile(
        IReadOnlyList<ImageSource> images,
        int index,
        double width,
        double height)
    {
        var tile = new Rectangle
        {
            Width = width,
            Height = height,
            Stroke = FrameEdge,
            StrokeThickness = 0.5
        };

        // Index wrapping happens below: with 5 pictures, the flow layout's eighth tile (index 7)
        // shows picture 2, and every tile gets some picture.
        if (images.Count == 0)
        {
            tile.Fill = Placeholder;
        }
        else
        {
            // Cover-crop: the picture fills the tile, centred, and the excess is cut off.
            tile.Fill = new ImageBrush(images[index % images.Count])
            {
                Stretch = Stretch.UniformToFill
            };
        }

        return tile;
    }

    private void Add(FrameworkElement element, double x, double y, double angle)
    {
        // Unrotated elements get no transform at all.
        if (angle != 0)
        {
            // The centre origin makes a tile turn about its middle, so its placement stays near
            // the given x and y instead of swinging around its top-left corner.
            element.RenderTransformOrigin = new Point(0.5, 0.5);
            element.RenderTransform = new RotateTransform(angle);
        }

        // x and y are the unrotated top-left corner; the rotation is applied at render time and
        // does not change these values.
        Canvas.SetLeft(element, x);
        Canvas.SetTop(element, y);
        _canvas.Children.Add(element);
    }

    private void OnRefreshRequested(object sender, RoutedEventArgs e)
    {
        Rebuild();
    }
}
