using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Fennotec.DisplayEngine.Abstractions;
using Fennotec.DisplayEngine.Models;
using Fennotec.DisplayEngine.Services;
using Fennotec.DisplayEngine.ViewModels;

namespace Fennotec.DisplayEngine.Controls
{
    /// <summary>
    /// The collage wall of a slideshow window, built in code from the view model's pool while the
    /// window is in collage mode:
    /// Flow lays whole photos into masonry columns (rows when horizontal) that scroll endlessly;
    /// Scatter drops printed cards one by one onto a table; Collage fills a varied arrangement of
    /// cropped cells. A new photo arrives every <see cref="CollageSlideshowSettings.ImageChangeInterval"/>
    /// seconds unless the slideshow is paused; a mirror leader publishes each change and its
    /// followers draw what it published.
    /// </summary>
    public class CollageView : UserControl
    {
        private const double Gap = 6;
        private const int CollageCells = 7;
        private const int ScatterCards = 12;
        private const int ScatterSeedCards = 5;
        private const int TileDecodeWidth = 800;
        private const int BitmapCacheLimit = 150;
        private const double TileCooldownSeconds = 3;

        private readonly Canvas _stage = new() { ClipToBounds = true };
        private readonly DispatcherTimer _changeTimer = new();
        private readonly DispatcherTimer _scrollTimer = new() { Interval = TimeSpan.FromMilliseconds(16) };
        private readonly CollageWallHistory _history = new();
        private readonly Dictionary<Guid, BitmapSource?> _bitmaps = new();
        private readonly List<Tile> _tiles = new();
        private List<ImageItem> _slots = new();
        private List<CollageDrop> _drops = new();
        private double[] _columnLengths = Array.Empty<double>();
        private SlideshowViewModel? _vm;
        private CollageCoordinator? _coordinator;
        private CollageLayout _layout;
        private bool _built;
        private int _buildVersion;
        private int _cursor;
        private int _variant;
        private double _scroll;
        private DateTime _lastFrame;
        private DateTime _lastVariantChange;
        private DateTime _lastPointer = DateTime.MinValue;
        private DateTime _lastTileTouch = DateTime.MinValue;

        public CollageView()
        {
            Content = _stage;
            _changeTimer.Tick += (_, _) => OnChangeTick();
            _scrollTimer.Tick += (_, _) => OnScrollFrame();
            DataContextChanged += (_, _) =>
            {
                if (_vm != null) _vm.PropertyChanged -= OnViewModelChanged;
                _vm = DataContext as SlideshowViewModel;
                if (_vm != null)
                {
                    _vm.PropertyChanged += OnViewModelChanged;
                    _vm.WallShows = item => _built && (_slots.Any(i => i.FilePath == item.FilePath) || _drops.Any(d => d.Item.FilePath == item.FilePath));
                }
                Refresh();
            };
            Loaded += (_, _) =>
            {
                Store.PropertyChanged += OnStoreChanged;
                EngineServices.Settings.PropertyChanged += OnEngineSettingsChanged;
                Refresh();
            };
            Unloaded += (_, _) =>
            {
                Store.PropertyChanged -= OnStoreChanged;
                EngineServices.Settings.PropertyChanged -= OnEngineSettingsChanged;
                TearDown();
            };
            SizeChanged += (_, _) =>
            {
                if (_built && ActualWidth > 0 && ActualHeight > 0) Rebuild(Snapshot());
                else Refresh();
            };
        }

        public CollageCoordinator? Coordinator
        {
            get => _coordinator;
            set
            {
                if (_coordinator != null) _coordinator.PropertyChanged -= OnMirrorChanged;
                _coordinator = value;
                if (_coordinator != null) _coordinator.PropertyChanged += OnMirrorChanged;
            }
        }

        /// <summary>Asked on every change, so a role that changes while the wall runs is followed.</summary>
        public Func<CollageRole>? RoleResolver { get; set; }

        public Func<FlowOrientation?>? OrientationOverrideResolver { get; set; }

        public CollageRole Role { get; set; }

        public event Action<ImageItem>? DrillInRequested;

        public Action? OnImageReveal { get; set; }

        /// <summary>Handed the wall when collage mode is left.</summary>
        public Action<CollageWallState?>? CaptureWall { get; set; }

        /// <summary>Asked for a saved wall when collage mode is entered; used when it still fits the pool.</summary>
        public Func<CollageWallState?>? RestoreWall { get; set; }

        public event Action<int>? FlowColumnsChanged;

        public Func<ImageItem, ContextMenu?>? BuildTileContextMenu { get; set; }

        private static CollageSlideshowSettingsStore Store => CollageSlideshowSettingsStore.Instance;

        private CollageRole CurrentRole => RoleResolver?.Invoke() ?? Role;

        private bool IsHorizontal => (OrientationOverrideResolver?.Invoke() ?? Store.FlowOrientation) == FlowOrientation.Horizontal;

        /// <summary>Forward brings the next change now; Back undoes the last one (on Scatter, lifts the top card).</summary>
        public void StepWall(CollageWallStep step)
        {
            if (!_built || CurrentRole == CollageRole.MirrorFollower) return;
            if (step == CollageWallStep.Forward)
            {
                Advance(manual: true);
                return;
            }

            if (_layout == CollageLayout.Scatter)
            {
                if (ScatterDeck.LiftTop(_drops) == null) return;
                RenderScatter(null);
                Publish(CollageMutationKind.ScatterDrop);
                return;
            }
            if (_history.Undo(_slots) is not { } undone) return;
            foreach (var swap in undone) SetSlot(swap.Slot, swap.Outgoing);
            Publish(CollageMutationKind.AdvanceSlot);
        }

        /// <summary>Takes a photo that left the pool off the wall, its cells refilled from the pool.</summary>
        public void RemoveImageFromWall(ImageItem item)
        {
            _history.Retain(i => !i.Equals(item));
            _bitmaps.Remove(item.Id);
            if (!_built) return;
            if (_vm!.Images.Count == 0)
            {
                TearDown();
                return;
            }
            for (var slot = 0; slot < _slots.Count; slot++)
                if (_slots[slot].Equals(item)) SetSlot(slot, NextFresh());
            if (_drops.RemoveAll(d => d.Item.Equals(item)) > 0) RenderScatter(null);
        }

        /// <summary>A pointer move: the flow holds its scroll for the configured pause.</summary>
        public void NotePointerActivity() => _lastPointer = DateTime.Now;

        /// <summary>Builds the wall when the window is in collage mode and laid out, tears it down when it leaves.</summary>
        private void Refresh()
        {
            var active = _vm is { IsCollageMode: true } && IsLoaded && ActualWidth > 0 && ActualHeight > 0;
            if (!active)
            {
                if (_built) TearDown();
                return;
            }
            if (_built && _layout == _vm!.CollageLayout) return;
            if (_built) TearDown();
            Build(RestoreWall?.Invoke());
        }

        private void Rebuild(CollageWallState? state)
        {
            Clear();
            Build(state);
        }

        private void TearDown()
        {
            CaptureWall?.Invoke(Snapshot());
            if (CurrentRole == CollageRole.MirrorLeader) Coordinator?.Clear();
            Clear();
        }

        private void Clear()
        {
            _changeTimer.Stop();
            _scrollTimer.Stop();
            _stage.Children.Clear();
            _tiles.Clear();
            _built = false;
            _buildVersion++;
        }

        private CollageWallState Snapshot() =>
            new() { Layout = _layout, Slots = _slots.ToList(), Drops = _drops.ToList(), VariantIndex = _variant };

        private void Build(CollageWallState? saved)
        {
            var vm = _vm!;
            _built = true;
            _layout = vm.CollageLayout;
            _history.Clear();
            // A follower starts from what its leader shows, if the leader is on the same layout.
            if (CurrentRole == CollageRole.MirrorFollower && Coordinator?.Mirror is { } mirror && mirror.Layout == _layout)
                saved = new CollageWallState { Layout = mirror.Layout, Slots = mirror.Slots, Drops = mirror.Drops, VariantIndex = mirror.VariantIndex };
            var fits = saved != null && saved.Layout == _layout && saved.FitsPool(vm.Images.ToList());
            _slots = fits ? saved!.Slots.ToList() : new List<ImageItem>();
            _drops = fits ? saved!.Drops.ToList() : new List<CollageDrop>();
            _variant = fits ? saved!.VariantIndex : 0;
            if (vm.Images.Count == 0) return;

            switch (_layout)
            {
                case CollageLayout.Flow:
                    _ = BuildFlowAsync(_buildVersion);
                    _lastFrame = DateTime.Now;
                    _scrollTimer.Start();
                    break;
                case CollageLayout.Scatter:
                    RenderScatter(null);
                    for (var i = _drops.Count; i < ScatterSeedCards && CurrentRole != CollageRole.MirrorFollower; i++) DropCard();
                    break;
                default:
                    var cells = Math.Min(CollageCells, vm.Images.Count);
                    while (_slots.Count < cells) _slots.Add(NextFresh());
                    RenderCollage();
                    break;
            }
            Publish(CollageMutationKind.Seed);
            _lastVariantChange = DateTime.Now;
            _changeTimer.Interval = TimeSpan.FromSeconds(Math.Max(1, Store.ImageChangeInterval));
            _changeTimer.Start();
        }

        private void OnChangeTick()
        {
            _changeTimer.Interval = TimeSpan.FromSeconds(Math.Max(1, Store.ImageChangeInterval));
            // Pause holds the wall; a follower changes only with its leader.
            if (_vm is not { IsPaused: false } || CurrentRole == CollageRole.MirrorFollower) return;
            Advance(manual: false);
        }

        /// <summary>
        /// One change: Flow swaps <see cref="CollageSlideshowSettings.FlowTilesPerChange"/> tiles
        /// (by itself only while auto-cycling), Scatter drops a card, Collage swaps a cell or, when
        /// a varied layout is due, rearranges its cells.
        /// </summary>
        private void Advance(bool manual)
        {
            switch (_layout)
            {
                case CollageLayout.Flow:
                    if (manual || Store.FlowAutoCycleTiles) SwapSlots(Math.Max(1, Store.FlowTilesPerChange));
                    break;
                case CollageLayout.Scatter:
                    DropCard();
                    break;
                default:
                    if (Store.ShuffleVariedLayout && (DateTime.Now - _lastVariantChange).TotalSeconds >= Store.VariedLayoutInterval)
                    {
                        _lastVariantChange = DateTime.Now;
                        _variant++;
                        RenderCollage();
                        Publish(CollageMutationKind.ReshuffleVariant);
                    }
                    else
                    {
                        SwapSlots(1);
                    }
                    break;
            }
        }

        private void SwapSlots(int count)
        {
            if (_slots.Count == 0) return;
            _history.BeginBatch();
            for (var i = 0; i < count; i++)
            {
                var slot = Random.Shared.Next(_slots.Count);
                var incoming = NextFresh();
                _history.Record(new CollageSlotSwap(slot, _slots[slot], incoming));
                SetSlot(slot, incoming);
                OnImageReveal?.Invoke();
            }
            Publish(CollageMutationKind.AdvanceSlot);
        }

        private void SetSlot(int slot, ImageItem item)
        {
            _slots[slot] = item;
            foreach (var tile in _tiles.Where(t => t.Slot == slot)) Fill(tile.Image, item);
        }

        /// <summary>
        /// The next pool photo not already on the wall, and with duplicate avoidance on not shown by
        /// another window while the pool has others; the pool's next one when all are.
        /// </summary>
        private ImageItem NextFresh()
        {
            var pool = _vm!.Images;
            foreach (var shownElsewhereAllowed in new[] { false, true })
                for (var tries = 0; tries < pool.Count; tries++)
                {
                    var item = pool[_cursor++ % pool.Count];
                    if (!_slots.Contains(item) && !_drops.Any(d => d.Item.Equals(item))
                        && (shownElsewhereAllowed || !SlideshowManager.Instance.IsShownElsewhere(_vm, item))) return item;
                }
            return pool[_cursor++ % pool.Count];
        }

        private void Publish(CollageMutationKind kind)
        {
            if (CurrentRole == CollageRole.MirrorLeader)
                Coordinator?.Publish(_layout, _slots, _drops, _variant, kind);
        }

        // ---- Flow ----

        /// <summary>
        /// Lays the slots into the shortest column one by one at each photo's own aspect (nothing
        /// is cropped), adding pool photos until every column is longer than the screen by its
        /// largest tile, so that a column wrapping round never shows a gap.
        /// </summary>
        private async Task BuildFlowAsync(int version)
        {
            var horizontal = IsHorizontal;
            double cross = horizontal ? ActualHeight : ActualWidth, main = horizontal ? ActualWidth : ActualHeight;
            var columns = CollageSlideshowSettings.EffectiveFlowColumnCount(cross, Store.FlowColumnAdjustment);
            FlowColumnsChanged?.Invoke(columns);
            var band = (cross - Gap * (columns + 1)) / columns;
            _columnLengths = new double[columns];
            if (band <= 0) return;
            var largest = 0.0;

            for (var slot = 0; ; slot++)
            {
                if (slot == _slots.Count)
                {
                    if (CurrentRole == CollageRole.MirrorFollower || _columnLengths.Min() >= main + largest) break;
                    _slots.Add(NextFresh());
                    OnImageReveal?.Invoke();
                }
                var bitmap = await BitmapAsync(_slots[slot]);
                if (version != _buildVersion) return;

                var aspect = bitmap is { PixelHeight: > 0 } ? (double)bitmap.PixelWidth / bitmap.PixelHeight : 1.5;
                var size = horizontal ? band * aspect : band / aspect;
                largest = Math.Max(largest, size);
                var column = Array.IndexOf(_columnLengths, _columnLengths.Min());
                var index = slot;
                var tile = AddTile(slot, () => _slots[index], Stretch.Uniform, horizontal ? size : band, horizontal ? band : size);
                tile.Column = column;
                tile.Position = _columnLengths[column];
                tile.Size = size;
                var across = Gap + column * (band + Gap);
                if (horizontal) Canvas.SetTop(tile.Element, across);
                else Canvas.SetLeft(tile.Element, across);
                _columnLengths[column] += size + Gap;
            }
            PlaceFlow();
            Publish(CollageMutationKind.Seed);
        }

        /// <summary>
        /// Moves the flow at <see cref="CollageSlideshowSettings.FlowScrollSpeed"/> px/s unless
        /// it is paused or held by a recent pointer move or tile touch.
        /// </summary>
        private void OnScrollFrame()
        {
            var now = DateTime.Now;
            var seconds = (now - _lastFrame).TotalSeconds;
            _lastFrame = now;
            var held = Store.FlowScrollPaused || _vm?.IsPaused == true
                || CollageSlideshowSettings.ScrollHeldByInteraction((now - _lastTileTouch).TotalSeconds,
                    (now - _lastPointer).TotalSeconds, Store.FlowScrollPointerPause, TileCooldownSeconds);
            if (!held) _scroll += Store.FlowScrollSpeed * seconds;
            PlaceFlow();
        }

        /// <summary>
        /// Content moves toward the start of the axis (up, or left when horizontal), the other way
        /// when reversed; bidirectional runs every second column against the first. With infinite
        /// scroll a column wraps round, otherwise it stops at its end.
        /// </summary>
        private void PlaceFlow()
        {
            var horizontal = IsHorizontal;
            var main = horizontal ? ActualWidth : ActualHeight;
            var travel = Store.FlowScrollReversed ? -_scroll : _scroll;
            foreach (var tile in _tiles)
            {
                var length = _columnLengths[tile.Column];
                var shift = Store.FlowScrollBidirectional && tile.Column % 2 == 1 ? -travel : travel;
                var at = Store.FlowInfiniteScroll
                    ? Modulo(tile.Position - shift + tile.Size, length) - tile.Size
                    : tile.Position - Math.Clamp(shift, 0, Math.Max(0, length - main));
                if (horizontal) Canvas.SetLeft(tile.Element, at);
                else Canvas.SetTop(tile.Element, at);
            }
        }

        private static double Modulo(double value, double length) => length <= 0 ? value : ((value % length) + length) % length;

        // ---- Scatter ----

        /// <summary>Drops the next photo as a card at a random place and tilt; the oldest card goes past <see cref="ScatterCards"/>.</summary>
        private void DropCard()
        {
            var scale = 0.34 + Random.Shared.NextDouble() * 0.1;
            var (width, height) = CardSize(scale);
            var drop = new CollageDrop
            {
                Item = NextFresh(),
                Scale = scale,
                Rotation = Random.Shared.NextDouble() * 24 - 12,
                Unit = new Point(Random.Shared.NextDouble() * Math.Max(0, 1 - width / ActualWidth),
                    Random.Shared.NextDouble() * Math.Max(0, 1 - height / ActualHeight)),
            };
            ScatterDeck.AppendAndTrim(_drops, drop, ScatterCards);
            RenderScatter(drop);
            OnImageReveal?.Invoke();
            Publish(CollageMutationKind.ScatterDrop);
        }

        /// <summary>A card's photo is 4:3 with its height <see cref="CollageDrop.Scale"/> of the screen's shorter side, in a white print border.</summary>
        private (double Width, double Height) CardSize(double scale)
        {
            var photoHeight = scale * Math.Min(ActualWidth, ActualHeight);
            return (photoHeight * 4 / 3 + 24, photoHeight + 44);
        }

        private void RenderScatter(CollageDrop? dropped)
        {
            _stage.Children.Clear();
            _tiles.Clear();
            foreach (var drop in _drops)
            {
                var (width, height) = CardSize(drop.Scale);
                // Only the dropped card fades in; the others keep showing their photo.
                var tile = AddTile(-1, () => drop.Item, Stretch.UniformToFill, width - 24, height - 44, fade: drop.Equals(dropped));
                var card = tile.Element;
                card.Width = width;
                card.Height = height;
                card.Background = Brushes.White;
                card.Padding = new Thickness(12, 12, 12, 32);
                card.Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 4, Opacity = 0.5 };
                card.RenderTransformOrigin = new Point(0.5, 0.5);
                card.RenderTransform = new RotateTransform(drop.Rotation);
                Canvas.SetLeft(card, drop.Unit.X * ActualWidth);
                Canvas.SetTop(card, drop.Unit.Y * ActualHeight);
                if (drop.Equals(dropped))
                    card.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.8)));
            }
        }

        // ---- Collage ----

        private void RenderCollage()
        {
            _stage.Children.Clear();
            _tiles.Clear();
            var cells = Arrange(_slots.Count, _variant, ActualWidth, ActualHeight);
            for (var slot = 0; slot < _slots.Count; slot++)
            {
                var cell = cells[slot];
                var index = slot;
                var tile = AddTile(slot, () => _slots[index], Stretch.UniformToFill,
                    Math.Max(0, cell.Width - Gap), Math.Max(0, cell.Height - Gap));
                Canvas.SetLeft(tile.Element, cell.X + Gap / 2);
                Canvas.SetTop(tile.Element, cell.Y + Gap / 2);
            }
        }

        /// <summary>
        /// The variant's arrangement: the largest cell is split again and again, across its longer
        /// side at 38-62 %, until there are <paramref name="count"/> cells. The same variant always
        /// gives the same arrangement.
        /// </summary>
        private static List<Rect> Arrange(int count, int variant, double width, double height)
        {
            var random = new Random(variant);
            var cells = new List<Rect> { new(0, 0, width, height) };
            while (cells.Count < count)
            {
                var cell = cells.OrderByDescending(c => c.Width * c.Height).First();
                cells.Remove(cell);
                var split = 0.38 + random.NextDouble() * 0.24;
                if (cell.Width >= cell.Height)
                {
                    cells.Add(new Rect(cell.X, cell.Y, cell.Width * split, cell.Height));
                    cells.Add(new Rect(cell.X + cell.Width * split, cell.Y, cell.Width * (1 - split), cell.Height));
                }
                else
                {
                    cells.Add(new Rect(cell.X, cell.Y, cell.Width, cell.Height * split));
                    cells.Add(new Rect(cell.X, cell.Y + cell.Height * split, cell.Width, cell.Height * (1 - split)));
                }
            }
            return cells;
        }

        // ---- Tiles ----

        /// <summary>A tile showing a photo: a click dives into standard mode on it, a right click opens its context menu.</summary>
        private Tile AddTile(int slot, Func<ImageItem> item, Stretch stretch, double width, double height, bool fade = true)
        {
            var image = new Image { Stretch = stretch, Width = width, Height = height, ClipToBounds = true };
            var element = new Border { Background = new SolidColorBrush(Color.FromRgb(0x22, 0x22, 0x22)), Child = image };
            element.MouseLeftButtonUp += (_, e) =>
            {
                _lastTileTouch = DateTime.Now;
                DrillInRequested?.Invoke(item());
                e.Handled = true;
            };
            element.MouseRightButtonUp += (_, e) =>
            {
                _lastTileTouch = DateTime.Now;
                if (BuildTileContextMenu?.Invoke(item()) is { } menu) menu.IsOpen = true;
                e.Handled = true;
            };
            _stage.Children.Add(element);
            var tile = new Tile(slot, element, image);
            _tiles.Add(tile);
            Fill(image, item(), fade);
            return tile;
        }

        /// <summary>Fades the photo into the tile once loaded (or just shows it), unless the tile was given another photo meanwhile.</summary>
        private async void Fill(Image image, ImageItem item, bool fade = true)
        {
            image.Tag = item;
            var version = _buildVersion;
            var bitmap = await BitmapAsync(item);
            if (version != _buildVersion || !ReferenceEquals(image.Tag, item)) return;
            image.Source = bitmap;
            if (fade) image.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.6)));
        }

        private async Task<BitmapSource?> BitmapAsync(ImageItem item)
        {
            if (_bitmaps.TryGetValue(item.Id, out var cached)) return cached;
            var bitmap = await SlideshowViewModel.LoadImageAsync(item, EngineServices.Settings.DisplayImageFilter, TileDecodeWidth);
            if (_bitmaps.Count >= BitmapCacheLimit) _bitmaps.Clear();
            _bitmaps[item.Id] = bitmap;
            return bitmap;
        }

        // ---- Changes from outside ----

        private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(SlideshowViewModel.DisplayMode):
                case nameof(SlideshowViewModel.CollageLayout):
                    Refresh();
                    break;
                case nameof(SlideshowViewModel.FlowOrientationOverride) when _built && _layout == CollageLayout.Flow:
                    Rebuild(Snapshot());
                    break;
                case nameof(SlideshowViewModel.Images) when _built:
                    Rebuild(null);
                    break;
            }
        }

        private void OnStoreChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (_built && _layout == CollageLayout.Flow
                && e.PropertyName is nameof(CollageSlideshowSettingsStore.FlowOrientation) or nameof(CollageSlideshowSettingsStore.FlowColumnAdjustment))
                Rebuild(Snapshot());
        }

        private void OnEngineSettingsChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(ISettingsProvider.DisplayImageFilter)) return;
            _bitmaps.Clear();
            if (_built) Rebuild(Snapshot());
        }

        private void OnMirrorChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(CollageCoordinator.Mirror) || !_built || CurrentRole != CollageRole.MirrorFollower) return;
            if (Coordinator?.Mirror is { } mirror && mirror.Layout == _layout)
                Rebuild(null);
        }

        /// <summary>One photo element on the stage; Flow tiles also keep their column, place along it and length.</summary>
        private sealed class Tile
        {
            public Tile(int slot, Border element, Image image)
            {
                Slot = slot;
                Element = element;
                Image = image;
            }

            public int Slot { get; }
            public Border Element { get; }
            public Image Image { get; }
            public int Column { get; set; }
            public double Position { get; set; }
            public double Size { get; set; }
        }
    }
}
