/*
 * Hosts a square grid stage on which tiles are placed, dragged, snapped and created by mouse, with
 * positions kept as whole cell coordinates rather than pixels. Automatic layouts turn the tile
 * count and grid size into cell rectangles through CreateLayoutSlots, and LayoutVideos writes them
 * onto the tiles; a manual drag, snap or drawn rectangle switches LayoutMode to Custom so later
 * automatic passes leave positions alone. Per-tile mouse handlers share one drag state
 * (dragTarget, grab offset, current snap mode), and the canvas handlers share a separate create
 * state. Handlers are attached when the control or a tile loads and detached on unload or when the
 * host window closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using SoldeNia.WPF.Features.VideoInputs;
using SoldeNia.WPF.Shared.Abstractions;

namespace SoldeNia.WPF.Features.VideoStage;

public partial class StageControl : UserControl
{
    /// <summary>
    /// Gates every drag and create gesture; a tile can also refuse dragging through its own
    /// CanModify.
    /// </summary>
    public static readonly DependencyProperty CanModifyProperty = DependencyProperty.Register(nameof(CanModify), typeof(bool), typeof(StageControl), new PropertyMetadata(false));
    /// <summary>
    /// Cell rectangle (X, Y, width, height in cells) of the tile being drawn, set while a create
    /// drag is in progress.
    /// </summary>
    public static readonly DependencyProperty CreatePreviewRectProperty = DependencyProperty.Register(nameof(CreatePreviewRect), typeof(Int32Rect), typeof(StageControl), new PropertyMetadata(default(Int32Rect)));
    public static readonly DependencyProperty CreatePreviewVisibleProperty = DependencyProperty.Register(nameof(CreatePreviewVisible), typeof(bool), typeof(StageControl), new PropertyMetadata(false));
    /// <summary>
    /// Number of cells along each side of the square stage; every slot, snap and drag calculation
    /// divides the stage by this value.
    /// </summary>
    public static readonly DependencyProperty GridCountProperty = DependencyProperty.Register(nameof(GridCount), typeof(int), typeof(StageControl), new PropertyMetadata(12));
    /// <summary>
    /// Any change runs LayoutMode_Changed, which records the mode when it is automatic and
    /// relayouts the tiles.
    /// </summary>
    public static readonly DependencyProperty LayoutModeProperty = DependencyProperty.Register(nameof(LayoutMode), typeof(LayoutModes), typeof(StageControl), new PropertyMetadata(LayoutModes.Default, LayoutMode_Changed));
    /// <summary>
    /// Binds two-way by default, and its change callback keeps each tile's IsSelected flag in step
    /// with this value.
    /// </summary>
    public static readonly DependencyProperty SelectedTileProperty = DependencyProperty.Register(nameof(SelectedTile), typeof(VideoWindow), typeof(StageControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, SelectedTilePropertyChanged));
    public static readonly DependencyProperty ShowCursorEffectProperty = DependencyProperty.Register(nameof(ShowCursorEffect), typeof(bool), typeof(StageControl), new PropertyMetadata(false));
    /// <summary>
    /// Cell rectangle that a dragged tile will take if released at the current position; shown only
    /// while SnapPreviewVisible is true.
    /// </summary>
    public static readonly DependencyProperty SnapPreviewRectProperty = DependencyProperty.Register(nameof(SnapPreviewRect), typeof(Int32Rect), typeof(StageControl), new PropertyMetadata(default(Int32Rect)));
    public static readonly DependencyProperty SnapPreviewVisibleProperty = DependencyProperty.Register(nameof(SnapPreviewVisible), typeof(bool), typeof(StageControl), new PropertyMetadata(false));
    /// <summary>
    /// Pixel size of the stage canvas, published on load and on every resize.
    /// </summary>
    public static readonly DependencyProperty StageHeightProperty = DependencyProperty.Register(nameof(StageHeight), typeof(double), typeof(StageControl), new PropertyMetadata(0.0));
    public static readonly DependencyProperty StageWidthProperty = DependencyProperty.Register(nameof(StageWidth), typeof(double), typeof(StageControl), new PropertyMetadata(0.0));
    /// <summary>
    /// Replacing the collection moves the change subscription to the new instance and schedules a
    /// layout.
    /// </summary>
    public static readonly DependencyProperty TilesProperty = DependencyProperty.Register(nameof(Tiles), typeof(System.Collections.ObjectModel.ObservableCollection<VideoWindow>), typeof(StageControl), new PropertyMetadata(Tiles_Changed));
    /// <summary>
    /// The same delegate instances are passed to AddHandler and RemoveHandler for every tile.
    /// </summary>
    readonly MouseButtonEventHandler itemPreviewMouseLeftButtonDownHandler;
    readonly MouseButtonEventHandler itemPreviewMouseLeftButtonUpHandler;
    readonly MouseEventHandler itemPreviewMouseMoveHandler;
    /// <summary>
    /// Pixel distance the mouse must travel from the press point before a drag on empty canvas
    /// becomes a create gesture.
    /// </summary>
    const double CreateDragThresholdPx = 6;
    /// <summary>
    /// Scale of a grid dot when the cursor sits exactly on it; dots scale down smoothly to 1 at the
    /// edge of the influence radius.
    /// </summary>
    const double CursorDotMaxScale = 1.65;
    /// <summary>
    /// Influence radius of the cursor effect, as a multiple of the smaller cell side, with a floor
    /// of 40 px.
    /// </summary>
    const double CursorDotInfluenceCells = 1.15;
    /// <summary>
    /// Side of the square in a tile's bottom-right corner where hovering brightens the resize
    /// thumb.
    /// </summary>
    const double ResizeHandleProximityPx = 32;
    /// <summary>
    /// The snap thresholds form a hysteresis band: a snap starts within 30 px of an edge and ends
    /// only beyond 60 px, so the preview does not flicker near the boundary.
    /// </summary>
    const double SnapEnterThresholdPx = 30;
    const double SnapExitThresholdPx = 60;
    readonly bool isResizing;
    bool createHasMoved;
    Point createStartMousePos;
    /// <summary>
    /// Snap zone the dragged tile is currently over; ApplySnap reads it on release.
    /// </summary>
    SnapMode currentSnapMode;
    /// <summary>
    /// Distance from the tile's top-left corner to the grab point, in pixels, so the tile keeps its
    /// position under the cursor while it moves.
    /// </summary>
    double dragGrabOffsetXPx;
    double dragGrabOffsetYPx;
    /// <summary>
    /// Set once the drag passes the system drag distance; until then a press and release counts
    /// only as a selection.
    /// </summary>
    bool dragHasMoved;
    Point dragStartMousePos;
    VideoWindow? dragTarget;
    Window? hostWindow;
    bool isCreating;
    bool isDragging;
    bool isUnloaded;
    /// <summary>
    /// Last non-Custom layout mode, restored by ApplyAutomaticLayout; until one has been set it
    /// holds the enum's default value.
    /// </summary>
    LayoutModes lastAutomaticLayoutMode;
    /// <summary>
    /// Queued layout pass; RequestLayout checks it so that bursts of collection changes lead to a
    /// single relayout.
    /// </summary>
    System.Windows.Threading.DispatcherOperation? pendingLayoutOp;
    /// <summary>
    /// Collection instance that currently carries the weak CollectionChanged subscription, kept so
    /// DetachTiles can remove it.
    /// </summary>
    INotifyCollectionChanged? tilesNotify;

    public StageControl()
    {
        itemPreviewMouseLeftButtonDownHandler = Item_PreviewMouseLeftButtonDown;
        itemPreviewMouseLeftButtonUpHandler = Item_PreviewMouseLeftButtonUp;
        itemPreviewMouseMoveHandler = Item_PreviewMouseMove;

        // The handler fields are filled before InitializeComponent so they are already set when
        // XAML-wired events fire.
        InitializeComponent();

        Loaded += StageControl_Loaded;
        Unloaded += StageControl_Unloaded;
        SizeChanged += StageControl_SizeChanged;
    }

    public event EventHandler<CreateTileEventArgs>? CreateTileRequested;

    public bool CanModify
    {
        get => (bool)GetValue(CanModifyProperty);
        set => SetValue(CanModifyProperty, value);
    }

    public Int32Rect CreatePreviewRect
    {
        get => (Int32Rect)GetValue(CreatePreviewRectProperty);
        set => SetValue(CreatePreviewRectProperty, value);
    }

    public bool CreatePreviewVisible
    {
        get => (bool)GetValue(CreatePreviewVisibleProperty);
        set => SetValue(CreatePreviewVisibleProperty, value);
    }

    public int GridCount
    {
        get => (int)GetValue(GridCountProperty);
        set => SetValue(GridCountProperty, value);
    }

    public LayoutModes LayoutMode
    {
        get => (LayoutModes)GetValue(LayoutModeProperty);
        set => SetValue(LayoutModeProperty, value);
    }

    public VideoWindow? SelectedTile
    {
        get => (VideoWindow?)GetValue(SelectedTileProperty);
        set => SetValue(SelectedTileProperty, value);
    }

    public bool ShowCursorEffect
    {
        get => (bool)GetValue(ShowCursorEffectProperty);
        set => SetValue(ShowCursorEffectProperty, value);
    }

    public Int32Rect SnapPreviewRect
    {
        get => (Int32Rect)GetValue(SnapPreviewRectProperty);
        set => SetValue(SnapPreviewRectProperty, value);
    }

    public bool SnapPreviewVisible
    {
        get => (bool)GetValue(SnapPreviewVisibleProperty);
        set => SetValue(SnapPreviewVisibleProperty, value);
    }

    public Canvas StageCanvasElement => StageCanvas;

    public double StageHeight
    {
        get => (double)GetValue(StageHeightProperty);
        private set => SetValue(StageHeightProperty, value);
    }

    public double StageWidth
    {
        get => (double)GetValue(StageWidthProperty);
        private set => SetValue(StageWidthProperty, value);
    }

    public System.Collections.ObjectModel.ObservableCollection<VideoWindow> Tiles
    {
        get => (System.Collections.ObjectModel.ObservableCollection<VideoWindow>)GetValue(TilesProperty);
        set => SetValue(TilesProperty, value);
    }

    public void ApplyLayout()
    {
        // Relayout in the current mode; in Custom mode CreateLayoutSlots returns no slots, so the
        // tiles are left unchanged.
        LayoutVideos(Tiles ?? Enumerable.Empty<VideoWindow>(), LayoutMode, GridCount);
    }

    public void ApplyAutomaticLayout()
    {
        // Leaves Custom for the most recent automatic mode; any other mode is reapplied as is.
        var mode = LayoutMode == LayoutModes.Custom
            ? lastAutomaticLayoutMode
            : LayoutMode;

        SelectLayout(mode);
    }

    /// <summary>
    /// A dependency property change callback runs only when the value really changes, so selecting
    /// the active mode calls ApplyLayout directly; otherwise LayoutMode_Changed performs the
    /// layout.
    /// </summary>
    public void SelectLayout(LayoutModes mode)
    {
        if (LayoutMode == mode)
        {
            ApplyLayout();
            return;
        }

        // SetCurrentValue changes the value without replacing a binding on LayoutMode.
        SetCurrentValue(LayoutModeProperty, mode);
    }

    /// <summary>
    /// Marks the stage as manually arranged, so RequestLayout stops recomputing tile positions
    /// while CanModify is true.
    /// </summary>
    internal void UseCustomLayout()
    {
        SetCurrentValue(LayoutModeProperty, LayoutModes.Custom);
    }

    /// <summary>
    /// Gives the tile's top-left corner in stage canvas pixels, and returns false when the tile is
    /// not inside the canvas, where TransformToAncestor would fail.
    /// </summary>
    internal bool TryGetItemPosition(VideoWindow item, out Point position)
    {
        position = default;

        if (!StageCanvas.IsAncestorOf(item))
        {
            return false;
        }

        position = item
            .TransformToAncestor(StageCanvas)
            .Transform(new Point(0, 0));
        return true;
    }

    static double Clamp01(double v)
    {
        if (v < 0) return 0;
        if (v > 1) return 1;
        return v;
    }

    [Conditional("DEBUG")]
    static void D(string message)
    {
    }

    /// <summary>
    /// Finds the thumb by name in the tile's name scope; returns null when the tile has no element
    /// of that name or it is not a Thumb.
    /// </summary>
    static System.Windows.Controls.Primitives.Thumb? FindResizeThumb(VideoWindow item)
    {
        return item.FindName("ResizeThumb") as System.Windows.Controls.Primitives.Thumb;
    }

    (int X, int Y, int Width, int Height) GetSnapRect(SnapMode mode)
    {
        return mode switch
        {
            SnapMode.Left => (X: 0, Y: 0, Width: GridCount / 2, Height: GridCount),
            SnapMode.Right => (X: GridCount / 2, Y: 0, Width: GridCount - GridCount / 2, Height: GridCount),
            SnapMode.Top => (X: 0, Y: 0, Width: GridCount, Height: GridCount),
            _ => (X: 0, Y: 0, Width: GridCount, Height: GridCount),
        };
    }

    /// <summary>
    /// Walks up the visual tree from the clicked element, so a press on any child inside the resize
    /// thumb is treated as a press on the thumb itself.
    /// </summary>
    static bool IsFromResizeThumb(DependencyObject? source, VideoWindow owner)
    {
        if (source is null) return false;

        for (DependencyObject? current = source; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (ReferenceEquals(current, owner.ResizeThumb))
            {
                return true;
            }
        }

        return false;
    }

    static void LayoutMode_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not StageControl control) return;

        // Only automatic modes are remembered, so ApplyAutomaticLayout has something to return to
        // after leaving Custom.
        if (control.LayoutMode != LayoutModes.Custom)
        {
            control.lastAutomaticLayoutMode = control.LayoutMode;
        }

        control.ApplyLayout();
    }

    /// <summary>
    /// Assigns slot i to tile i in collection order, so the first tile gets the primary slot in the
    /// priority layouts; an empty slot list leaves every tile untouched.
    /// </summary>
    static void LayoutVideos(IEnumerable<VideoWindow> videos, LayoutModes mode, int gridCount = 12)
    {
        // The input is copied to a list so it can be indexed and counted once.
        var items = videos.ToList();
        var slots = CreateLayoutSlots(items.Count, mode, gridCount);

        for (var index = 0; index < slots.Count; index++)
        {
            var slot = slots[index];
            var item = items[index];
            item.CellX = slot.X;
            item.CellY = slot.Y;
            item.CellsWide = slot.Width;
            item.CellsHigh = slot.Height;
            // Automatic placement replaces any snap, so the saved pre-snap geometry no longer
            // applies.
            item.IsSnapped = false;
        }
    }

    /// <summary>
    /// Builds a near-square grid: columns = ceil(sqrt(count)), rows = ceil(count/columns), and
    /// every row is split evenly on its own. For count 5 and gridCount 12 that gives 3 columns and
    /// 2 rows of height 6; the first row has widths 4,4,4 and the last row's two tiles get 6,6, so
    /// the rows are filled in full.
    /// </summary>
    static IReadOnlyList<Int32Rect> CreateBalancedGridSlots(int count, int gridCount)
    {
        var slots = new List<Int32Rect>(count);
        var columns = (int)Math.Ceiling(Math.Sqrt(count));
        var rows = (int)Math.Ceiling(count / (double)columns);
        var rowHeights = DivideRange(gridCount, rows);
        var remaining = count;
        var y = 0;

        for (var row = 0; row < rows; row++)
        {
            // The last row can hold fewer tiles than there are columns; it takes only the
            // remaining count, and those tiles widen to fill the row.
            var rowCount = Math.Min(columns, remaining);
            var columnWidths = DivideRange(gridCount, rowCount);
            var x = 0;

            foreach (var width in columnWidths)
            {
                slots.Add(new Int32Rect(x, y, width, rowHeights[row]));
                x += width;
                remaining--;
            }

            y += rowHeights[row];
        }

        return slots;
    }

    /// <summary>
    /// Puts each tile in a full-height column of equal width, for example three tiles on 12 cells
    /// get widths 4,4,4; with more tiles than cells a column would be narrower than one cell, so
    /// the balanced grid is used.
    /// </summary>
    static IReadOnlyList<Int32Rect> CreateHorizontalStripSlots(int count, int gridCount)
    {
        if (count > gridCount)
        {
            return CreateBalancedGridSlots(count, gridCount);
        }

        var widths = DivideRange(gridCount, count);
        var slots = new List<Int32Rect>(count);
        var x = 0;

        foreach (var width in widths)
        {
            slots.Add(new Int32Rect(x, 0, width, gridCount));
            x += width;
        }

        return slots;
    }

    /// <summary>
    /// Entry point for automatic slots. It returns nothing for no tiles, for a grid of no cells or
    /// in Custom mode, and a single tile always fills the whole grid; modes not named in the switch
    /// use the balanced grid. Every branch below returns exactly count slots.
    /// </summary>
    static IReadOnlyList<Int32Rect> CreateLayoutSlots(int count, LayoutModes mode, int gridCount)
    {
        if (count <= 0 || gridCount <= 0 || mode == LayoutModes.Custom) return Array.Empty<Int32Rect>();
        if (count == 1) return new[] { new Int32Rect(0, 0, gridCount, gridCount) };

        return mode switch
        {
            LayoutModes.PriorityLeft => CreatePriorityLeftSlots(count, gridCount),
            LayoutModes.PriorityTop => CreatePriorityTopSlots(count, gridCount),
            LayoutModes.HorizontalStrip => CreateHorizontalStripSlots(count, gridCount),
            _ => CreateBalancedGridSlots(count, gridCount)
        };
    }

    /// <summary>
    /// One large tile on the left, two thirds of the width, and the others stacked in the remaining
    /// column. For count 4 and gridCount 12: primary (0,0,8,12), then (8,0,4,4), (8,4,4,4),
    /// (8,8,4,4). When more tiles are stacked than there are rows, the balanced grid is used so no
    /// slot has zero height.
    /// </summary>
    static IReadOnlyList<Int32Rect> CreatePriorityLeftSlots(int count, int gridCount)
    {
        var stackedCount = count - 1;
        if (stackedCount > gridCount)
        {
            return CreateBalancedGridSlots(count, gridCount);
        }

        var primaryWidth = Math.Max(1, (gridCount * 2) / 3);
        var sideWidth = gridCount - primaryWidth;
        var sideHeights = DivideRange(gridCount, stackedCount);
        var slots = new List<Int32Rect>(count) { new Int32Rect(0, 0, primaryWidth, gridCount) };
        var y = 0;

        foreach (var height in sideHeights)
        {
            slots.Add(new Int32Rect(primaryWidth, y, sideWidth, height));
            y += height;
        }

        return slots;
    }

    /// <summary>
    /// Mirror of the left priority layout: the primary tile spans the full width and two thirds of
    /// the height, and the rest share the bottom band side by side.
    /// </summary>
    static IReadOnlyList<Int32Rect> CreatePriorityTopSlots(int count, int gridCount)
    {
        var stackedCount = count - 1;
        if (stackedCount > gridCount)
        {
            return CreateBalancedGridSlots(count, gridCount);
        }

        var primaryHeight = Math.Max(1, (gridCount * 2) / 3);
        var bottomHeight = gridCount - primaryHeight;
        var bottomWidths = DivideRange(gridCount, stackedCount);
        var slots = new List<Int32Rect>(count) { new Int32Rect(0, 0, gridCount, primaryHeight) };
        var x = 0;

        foreach (var width in bottomWidths)
        {
            slots.Add(new Int32Rect(x, primaryHeight, width, bottomHeight));
            x += width;
        }

        return slots;
    }

    /// <summary>
    /// Splits length into parts whole sizes that add up to length exactly, giving the remainder one
    /// extra cell each to the first slots: 12 into 5 gives 3,3,2,2,2. The callers always pass parts
    /// of at least 1.
    /// </summary>
    static int[] DivideRange(int length, int parts)
    {
        var baseSize = length / parts;
        var remainder = length % parts;

        return Enumerable.Range(0, parts)
            .Select(index => baseSize + (index < remainder ? 1 : 0))
            .ToArray();
    }

    static void SelectedTilePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not StageControl) return;

        // Clearing the old tile's flag before setting the new one keeps exactly one tile marked as
        // selected when the selection moves.
        if (e.OldValue is VideoWindow oldTile)
        {
            oldTile.IsSelected = false;
        }

        if (e.NewValue is VideoWindow newTile)
        {
            newTile.IsSelected = true;
        }
    }

    static void Tiles_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = d as StageControl;
        if (control is null) return;

        // The old collection must be detached first, or its changes would keep triggering layouts
        // on this control.
        control.DetachTiles();
        control.AttachTiles(e.NewValue);
        control.RequestLayout();
    }

    /// <summary>
    /// Saves the tile's current cell geometry before overwriting it with the snap rectangle, so
    /// RestoreFromSnapUnderMouse can bring back the earlier size when the tile is dragged out of
    /// the snap.
    /// </summary>
    void ApplySnap(VideoWindow item, SnapMode mode)
    {
        item.PreSnapCellX = item.CellX;
        item.PreSnapCellY = item.CellY;
        item.PreSnapCellsWide = item.CellsWide;
        item.PreSnapCellsHigh = item.CellsHigh;
        item.IsSnapped = true;

        var rect = GetSnapRect(mode);

        item.CellX = rect.X;
        item.CellY = rect.Y;
        item.CellsWide = rect.Width;
        item.CellsHigh = rect.Height;
    }

    void AttachTiles(object? newValue)
    {
        if (newValue is INotifyCollectionChanged notify)
        {
            tilesNotify = notify;
            // The weak event manager keeps the collection from holding this control alive through
            // the subscription.
            CollectionChangedEventManager.AddHandler(notify, Tiles_CollectionChanged);
        }
    }

    /// <summary>
    /// Lifts the tile one above the current highest, then renumbers everything. With Z values 0,1,2
    /// and the target at 0, the target becomes 3 and after normalising ends at 2 while the others
    /// move down to 0 and 1.
    /// </summary>
    void BringToFront(VideoWindow target)
    {
        if (Tiles is null || Tiles.Count == 0) return;

        var max = Tiles.Max(t => t.ZIndex);
        target.ZIndex = max + 1;
        NormalizeZIndices();
        SelectedTile = target;
    }

    /// <summary>
    /// Resets both the snap state and its preview, so a release afterwards applies no snap.
    /// </summary>
    void ClearSnapPreview()
    {
        currentSnapMode = SnapMode.None;
        SnapPreviewVisible = false;
    }

    void DetachTiles()
    {
        if (tilesNotify is not null)
        {
            CollectionChangedEventManager.RemoveHandler(tilesNotify, Tiles_CollectionChanged);
            tilesNotify = null;
        }
    }

    /// <summary>
    /// Reads a brush from the application resources, using the fallback when there is no
    /// Application or the key does not give a Brush.
    /// </summary>
    Brush GetBrush(string key, Brush fallback)
    {
        return Application.Current?.Resources[key] as Brush ?? fallback;
    }

    /// <summary>
    /// Cell size in pixels; (0,0) before the canvas has been measured or when GridCount is not
    /// positive, which callers treat as a signal to stop.
    /// </summary>
    GridMetrics GetCellSize()
    {
        var stageW = StageCanvas.ActualWidth;
        var stageH = StageCanvas.ActualHeight;
        if (stageW <= 0 || stageH <= 0 || GridCount <= 0)
        {
            return new GridMetrics(0, 0);
        }

        return new GridMetrics(stageW / GridCount, stageH / GridCount);
    }

    /// <summary>
    /// Chooses the snap zone from the cursor position on the canvas. Without an active snap, Top is
    /// checked before Left and Right, using the 30 px enter band; with an active snap only that
    /// zone is kept, until the cursor leaves the wider 60 px band. Example: reaching x = 25 enters
    /// Left, moving back to x = 50 stays Left, and x = 61 ends it.
    /// </summary>
    SnapMode GetSnapModeWithHysteresis(Point mousePos)
    {
        var stageW = StageCanvas.ActualWidth;
        var stageH = StageCanvas.ActualHeight;
        if (stageW <= 0 || stageH <= 0)
        {
            return SnapMode.None;
        }

        if (currentSnapMode == SnapMode.None)
        {
            if (mousePos.Y <= SnapEnterThresholdPx)
            {
                return SnapMode.Top;
            }

            if (mousePos.X <= SnapEnterThresholdPx)
            {
                return SnapMode.Left;
            }

            if (mousePos.X >= stageW - SnapEnterThresholdPx)
            {
                return SnapMode.Right;
            }

            return SnapMode.None;
        }

        if (currentSnapMode == SnapMode.Top)
        {
            return mousePos.Y <= SnapExitThresholdPx ? SnapMode.Top : SnapMode.None;
        }

        if (currentSnapMode == SnapMode.Left)
        {
            return mousePos.X <= SnapExitThresholdPx ? SnapMode.Left : SnapMode.None;
        }

        if (currentSnapMode == SnapMode.Right)
        {
            return mousePos.X >= stageW - SnapExitThresholdPx ? SnapMode.Right : SnapMode.None;
        }

        return SnapMode.None;
    }

    /// <summary>
    /// Attaches the per-tile handlers each time a tile loads; AttachItemHandlers removes earlier
    /// ones first, so a repeated load does not double them.
    /// </summary>
    void Tile_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not VideoWindow item) return;

        AttachItemHandlers(item);

        var thumb = FindResizeThumb(item);
        if (thumb is not null)
        {
            thumb.Tag = item;

            // Removing before adding keeps exactly one subscription if the tile loads more than
            // once.
            item.MouseMove -= Item_MouseMoveForHandle;
            item.MouseMove += Item_MouseMoveForHandle;

            item.MouseLeave -= Item_MouseLeave;
            item.MouseLeave += Item_MouseLeave;
        }

        if (item.CanModify)
        {
            item.Cursor = Cursors.SizeAll;
        }
    }

    void Tile_Unloaded(object sender, RoutedEventArgs e)
    {
        if (sender is not VideoWindow item) return;

        DetachItemHandlers(item);
        // A tile that unloads in the middle of a drag must not stay the drag target or keep the
        // mouse capture.
        CancelDrag(item);
    }

    void AttachItemHandlers(VideoWindow item)
    {
        DetachItemHandlers(item);
        item.CloseRequested += Item_CloseRequested;
        item.BringToFrontRequested += Item_BringToFrontRequested;
        item.SendToBackRequested += Item_SendToBackRequested;
        // The third argument is true so these handlers still run when a child element has already
        // marked the event handled.
        item.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, itemPreviewMouseLeftButtonDownHandler, true);
        item.AddHandler(UIElement.PreviewMouseMoveEvent, itemPreviewMouseMoveHandler, true);
        item.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent, itemPreviewMouseLeftButtonUpHandler, true);
    }

    /// <summary>
    /// Does nothing unless this tile is the one being dragged; otherwise it drops the drag state
    /// and snap preview and releases the tile's capture.
    /// </summary>
    void CancelDrag(VideoWindow item)
    {
        if (!ReferenceEquals(dragTarget, item)) return;

        isDragging = false;
        dragHasMoved = false;
        dragTarget = null;
        ClearSnapPreview();

        if (item.IsMouseCaptured)
        {
            item.ReleaseMouseCapture();
        }
    }

    void DetachAllItemHandlers()
    {
        if (Tiles is null) return;

        foreach (var item in Tiles)
        {
            DetachItemHandlers(item);
        }
    }

    void DetachItemHandlers(VideoWindow item)
    {
        item.CloseRequested -= Item_CloseRequested;
        item.BringToFrontRequested -= Item_BringToFrontRequested;
        item.SendToBackRequested -= Item_SendToBackRequested;
        item.RemoveHandler(UIElement.PreviewMouseLeftButtonDownEvent, itemPreviewMouseLeftButtonDownHandler);
        item.RemoveHandler(UIElement.PreviewMouseMoveEvent, itemPreviewMouseMoveHandler);
        item.RemoveHandler(UIElement.PreviewMouseLeftButtonUpEvent, itemPreviewMouseLeftButtonUpHandler);
        item.MouseMove -= Item_MouseMoveForHandle;
        item.MouseLeave -= Item_MouseLeave;
    }

    void Item_BringToFrontRequested(object? sender, EventArgs e)
    {
        if (sender is not VideoWindow item) return;

        BringToFront(item);
    }

    void Item_CloseRequested(object? sender, EventArgs e)
    {
        if (sender is not VideoWindow item) return;

        // SelectedTile is compared with the tile's DataContext here, not with the tile itself.
        if (SelectedTile is not null && ReferenceEquals(SelectedTile, item.DataContext))
        {
            SelectedTile = null;
        }

        // Removing from the collection raises Tiles_CollectionChanged, which also clears the
        // selection and schedules a layout.
        Tiles?.Remove(item);
    }

    void Item_MouseLeave(object? sender, MouseEventArgs e)
    {
        if (sender is not VideoWindow item) return;

        var thumb = FindResizeThumb(item);
        if (thumb is null) return;

        thumb.Opacity = 0.2;
    }

    /// <summary>
    /// Sets the resize thumb's opacity on hover: strong when the tile's DataContext is the selected
    /// tile, medium when the cursor is in the bottom-right corner square, faint elsewhere. For a
    /// 300×200 tile a cursor at (280,180) is 20 px from both edges and counts as inside the corner.
    /// </summary>
    void Item_MouseMoveForHandle(object? sender, MouseEventArgs e)
    {
        if (isResizing) return;
        if (sender is not VideoWindow item) return;

        var thumb = FindResizeThumb(item);
        if (thumb is null) return;

        if (ReferenceEquals(item.DataContext, SelectedTile))
        {
            thumb.Opacity = 0.95;
            return;
        }

        var pos = e.GetPosition(item);
        var distRight = item.ActualWidth - pos.X;
        var distBottom = item.ActualHeight - pos.Y;

        var isInHandle = distRight >= 0 &&
                         distBottom >= 0 &&
                         distRight <= ResizeHandleProximityPx &&
                         distBottom <= ResizeHandleProximityPx;

        thumb.Opacity = isInHandle ? 0.85 : 0.2;
    }

    /// <summary>
    /// Starts a possible drag. Presses on the resize thumb, close button or pin button are left to
    /// those controls; a pinned tile is selected and plays its feedback but does not move.
    /// </summary>
    void Item_PreviewMouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
    {
        if (sender is not VideoWindow item) return;

        // A tile that is no longer on the stage canvas has its handlers removed here.
        if (!StageCanvas.IsAncestorOf(item))
        {
            DetachItemHandlers(item);
            return;
        }

        if (!CanModify || !item.CanModify) return;

        if (IsFromResizeThumb(e.OriginalSource as DependencyObject, item)) return;
        if (UIHelpers.IsFromElement(e.OriginalSource as DependencyObject, item.CloseButton)) return;
        if (UIHelpers.IsFromElement(e.OriginalSource as DependencyObject, item.PinButton)) return;

        // Without a measured grid no cell position can be computed, so no drag state is set up.
        var metrics = GetCellSize();
        if (metrics.CellW <= 0 || metrics.CellH <= 0)
        {
            isDragging = false;
            dragTarget = null;
            return;
        }

        SelectedTile = item;
        ClearSnapPreview();

        if (item.IsPinned)
        {
            item.PlayPinnedFeedback();
            e.Handled = true;
            return;
        }

        var mouseInStage = e.GetPosition(StageCanvas);
        if (!TryGetItemPosition(item, out var visualTopLeftInStage))
        {
            DetachItemHandlers(item);
            return;
        }

        dragTarget = item;
        isDragging = true;
        dragStartMousePos = mouseInStage;
        dragHasMoved = false;

        LogSpaces(item, mouseInStage, visualTopLeftInStage);

        // Grab offset: pressing at (130,90) on a tile whose top-left is (100,50) gives (30,40),
        // which keeps the tile under the same point of the cursor while it moves.
        dragGrabOffsetXPx = mouseInStage.X - visualTopLeftInStage.X;
        dragGrabOffsetYPx = mouseInStage.Y - visualTopLeftInStage.Y;

        // Capture keeps move and release events on this tile even when the cursor runs ahead of it
        // or leaves it.
        item.CaptureMouse();
        e.Handled = true;
    }

    void Item_PreviewMouseLeftButtonUp(object? sender, MouseButtonEventArgs e)
    {
        if (dragTarget is null) return;

        // A plain click without movement never snaps, even if the press was inside a snap zone.
        if (dragHasMoved && currentSnapMode != SnapMode.None)
        {
            ApplySnap(dragTarget, currentSnapMode);
        }

        if (dragHasMoved)
        {
            // After a real move the stage becomes Custom, so the next automatic layout does not
            // undo the manual placement.
            UseCustomLayout();
        }

        ClearSnapPreview();

        isDragging = false;
        dragHasMoved = false;
        dragTarget?.ReleaseMouseCapture();
        dragTarget = null;
        e.Handled = true;
    }

    /// <summary>
    /// Moves the dragged tile in whole cells. The drag begins after the system's minimum drag
    /// distance; from then on the snap zone is re-evaluated and the tile's top-left is rounded to
    /// the nearest cell and kept inside the grid.
    /// </summary>
    void Item_PreviewMouseMove(object? sender, MouseEventArgs e)
    {
        if (!isDragging || dragTarget is null)
        {
            return;
        }

        var mousePos = e.GetPosition(StageCanvas);

        if (!dragHasMoved)
        {
            var deltaX = Math.Abs(mousePos.X - dragStartMousePos.X);
            var deltaY = Math.Abs(mousePos.Y - dragStartMousePos.Y);

            var horizontalDragThreshold = SystemParameters.MinimumHorizontalDragDistance;
            var verticalDragThreshold = SystemParameters.MinimumVerticalDragDistance;
            if (deltaX < horizontalDragThreshold && deltaY < verticalDragThreshold)
            {
                return;
            }

            dragHasMoved = true;

            // Dragging a snapped tile first brings back its pre-snap size under the cursor; the
            // grab offset is then taken from the restored cell position, or the tile would jump by
            // the difference between the snapped and restored origins.
            if (dragTarget.IsSnapped)
            {
                RestoreFromSnapUnderMouse(dragTarget, mousePos);

                var metrics = GetCellSize();
                dragGrabOffsetXPx = mousePos.X - dragTarget.CellX * metrics.CellW;
                dragGrabOffsetYPx = mousePos.Y - dragTarget.CellY * metrics.CellH;
            }
        }

        var mode = GetSnapModeWithHysteresis(mousePos);
        // The preview is updated only when the zone changes, not on every mouse move.
        if (mode != currentSnapMode)
        {
            currentSnapMode = mode;
            if (currentSnapMode == SnapMode.None)
            {
                ClearSnapPreview();
            }
            else
            {
                ShowSnapPreview(currentSnapMode);
            }
        }

        var cell = GetCellSize();
        if (cell.CellW <= 0 || cell.CellH <= 0)
        {
            return;
        }

        var targetLeftPx = mousePos.X - dragGrabOffsetXPx;
        var targetTopPx = mousePos.Y - dragGrabOffsetYPx;
        // Adding half a cell before Floor rounds to the nearest cell: with 50 px cells a left edge
        // at 74 px gives cell 1 and one at 76 px gives cell 2.
        var cx = (int)Math.Floor((targetLeftPx + cell.CellW / 2) / cell.CellW);
        var cy = (int)Math.Floor((targetTopPx + cell.CellH / 2) / cell.CellH);

        if (dragTarget is null) return;
        // The upper bound keeps the whole tile inside the grid: a 4-cell-wide tile on a 12-cell
        // grid can start at columns 0 to 8.
        var maxX = GridCount - dragTarget.CellsWide;
        var maxY = GridCount - dragTarget.CellsHigh;

        cx = Math.Max(0, Math.Min(maxX, cx));
        cy = Math.Max(0, Math.Min(maxY, cy));

        if (cx != dragTarget.CellX || cy != dragTarget.CellY)
        {
            dragTarget.CellX = cx;
            dragTarget.CellY = cy;
        }

        e.Handled = true;
    }

    void Item_SendToBackRequested(object? sender, EventArgs e)
    {
        if (sender is not VideoWindow item) return;

        SendToBack(item);
    }

    void LogSpaces(VideoWindow item, Point mouseInStage, Point visualTopLeftInStage)
    {
        var stageW = StageCanvas.ActualWidth;
        var stageH = StageCanvas.ActualHeight;
        var cellW = GridCount > 0 ? stageW / GridCount : double.NaN;
        var cellH = GridCount > 0 ? stageH / GridCount : double.NaN;
        _ = Mouse.GetPosition(Root);
        _ = new Point(item.CellX * cellW, item.CellY * cellH);
    }

    void HostWindow_Closed(object? sender, EventArgs e)
    {
        isUnloaded = true;
        DetachAllItemHandlers();
        DetachTiles();
    }

    /// <summary>
    /// Renumbers Z values to 0..n-1 in their current order, so repeated bring-to-front and
    /// send-to-back calls do not let them grow or shrink without limit; OrderBy is stable, so tiles
    /// with equal Z keep their collection order. Containers that have been generated also get the
    /// same Panel Z index.
    /// </summary>
    void NormalizeZIndices()
    {
        if (Tiles is null || Tiles.Count == 0) return;

        var ordered = Tiles.OrderBy(t => t.ZIndex).ToList();
        var z = 0;
        foreach (var tile in ordered)
        {
            tile.ZIndex = z;
            if (TilesPresenter.ItemContainerGenerator.ContainerFromItem(tile) is UIElement container) Panel.SetZIndex(container, z);
            z++;
        }
    }

    /// <summary>
    /// Rebuilds the grid overlay as (GridCount+1)² dots on the cell corners, including the outer
    /// edges; every third row and column crossing gets a larger highlighted dot. With GridCount 12
    /// that is 169 dots, 25 of them large.
    /// </summary>
    void RedrawGrid()
    {
        if (StageCanvas.ActualWidth <= 0 || StageCanvas.ActualHeight <= 0 || GridCount <= 0) return;

        // The old dots are cleared because the cell size changes with the canvas size.
        GridOverlay.Children.Clear();

        var stageW = StageCanvas.ActualWidth;
        var stageH = StageCanvas.ActualHeight;
        var cellW = stageW / GridCount;
        var cellH = stageH / GridCount;

        var spacerBrush = GetBrush("TextFillColorTertiaryBrush", Brushes.Gray);
        var intersectBrush = GetBrush("HighlightBrush", Brushes.DodgerBlue);
        const double sizeSpacer = 2.0;
        const double sizeIntersect = 4.0;

        for (var row = 0; row <= GridCount; row++)
        {
            for (var col = 0; col <= GridCount; col++)
            {
                var isIntersect = (col % 3 == 0) && (row % 3 == 0);
                var diameter = isIntersect ? sizeIntersect : sizeSpacer;
                var fill = isIntersect ? intersectBrush : spacerBrush;

                var cx = col * cellW;
                var cy = row * cellH;

                var ellipse = new Ellipse
                {
                    Width = diameter,
                    Height = diameter,
                    Fill = fill,
                    RenderTransform = new ScaleTransform(1, 1),
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    SnapsToDevicePixels = true,
                    IsHitTestVisible = false
                };

                Canvas.SetLeft(ellipse, cx - diameter / 2);
                Canvas.SetTop(ellipse, cy - diameter / 2);
                RenderOptions.SetEdgeMode(ellipse, EdgeMode.Aliased);
                GridOverlay.Children.Add(ellipse);
            }
        }
    }

    /// <summary>
    /// Schedules one automatic layout pass on the UI thread at Loaded priority; a call from another
    /// thread is marshalled over, and a call while a pass is still pending is dropped because that
    /// pass will read the latest tiles anyway.
    /// </summary>
    void RequestLayout()
    {
        if (isUnloaded) return;

        // In edit/custom layout, tile positions come from manual resize/move and must not be recalculated.
        if (CanModify && LayoutMode == LayoutModes.Custom)
        {
            return;
        }

        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(RequestLayout);
            return;
        }

        if (pendingLayoutOp is not null &&
            pendingLayoutOp.Status == System.Windows.Threading.DispatcherOperationStatus.Pending)
        {
            return;
        }

        pendingLayoutOp = Dispatcher.BeginInvoke(() =>
        {
            // Mode and permission can change before the queued pass runs, so the Custom check is
            // made again at run time.
            if (!CanModify || LayoutMode != LayoutModes.Custom)
            {
                LayoutVideos(Tiles ?? Enumerable.Empty<VideoWindow>(), LayoutMode, GridCount);
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Brings back a snapped tile's pre-snap size and places it so the cursor keeps the same
    /// relative position inside it. Example with 50 px cells: a 6-cell (300 px) snapped tile
    /// grabbed at x = 150 gives ratio 0.5; restored to 4 cells (200 px) the anchor is 100 px, so
    /// the left edge is 50 px, which is cell 1.
    /// </summary>
    void RestoreFromSnapUnderMouse(VideoWindow tile, Point mousePos)
    {
        var metrics = GetCellSize();
        if (metrics.CellW <= 0 || metrics.CellH <= 0)
        {
            return;
        }

        var oldLeftPx = tile.CellX * metrics.CellW;
        var oldTopPx = tile.CellY * metrics.CellH;
        // Max(1, ...) keeps the ratio's divisor from being zero.
        var snappedW = Math.Max(1, tile.CellsWide * metrics.CellW);
        var snappedH = Math.Max(1, tile.CellsHigh * metrics.CellH);

        var ratioX = (mousePos.X - oldLeftPx) / snappedW;
        var ratioY = (mousePos.Y - oldTopPx) / snappedH;
        // Clamping keeps the anchor inside the restored tile even if the cursor was outside the
        // snapped rectangle.
        ratioX = Clamp01(ratioX);
        ratioY = Clamp01(ratioY);

        var restoredW = tile.PreSnapCellsWide;
        var restoredH = tile.PreSnapCellsHigh;
        tile.CellsWide = restoredW;
        tile.CellsHigh = restoredH;
        tile.CellX = tile.PreSnapCellX;
        tile.CellY = tile.PreSnapCellY;
        tile.IsSnapped = false;

        var restoredPixelW = Math.Max(1, tile.CellsWide * metrics.CellW);
        var restoredPixelH = Math.Max(1, tile.CellsHigh * metrics.CellH);

        var anchorDX = ratioX * restoredPixelW;
        var anchorDY = ratioY * restoredPixelH;

        var desiredLeftPx = mousePos.X - anchorDX;
        var desiredTopPx = mousePos.Y - anchorDY;

        var newX = (int)Math.Round(desiredLeftPx / metrics.CellW);
        var newY = (int)Math.Round(desiredTopPx / metrics.CellH);

        // The restored position is clamped so the restored size still fits inside the grid.
        newX = Math.Max(0, Math.Min(GridCount - restoredW, newX));
        newY = Math.Max(0, Math.Min(GridCount - restoredH, newY));

        tile.CellX = newX;
        tile.CellY = newY;
    }

    /// <summary>
    /// Counterpart of BringToFront: one below the current lowest, then renumbered so the target
    /// ends at 0.
    /// </summary>
    void SendToBack(VideoWindow target)
    {
        if (Tiles is null || Tiles.Count == 0) return;

        var min = Tiles.Min(t => t.ZIndex);
        target.ZIndex = min - 1;
        NormalizeZIndices();
        SelectedTile = target;
    }

    void ShowSnapPreview(SnapMode mode)
    {
        var rect = GetSnapRect(mode);
        SnapPreviewRect = new Int32Rect(rect.X, rect.Y, rect.Width, rect.Height);
        SnapPreviewVisible = true;
    }

    /// <summary>
    /// A click that reaches the canvas without coming from any tile clears the selection.
    /// </summary>
    void StageCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var hit = UIHelpers.FindAncestor<VideoWindow>(e.OriginalSource as DependencyObject);
        if (hit is null)
        {
            SelectedTile = null;
        }
    }

    /// <summary>
    /// A press on empty canvas, while modifications are allowed and no drag is running, starts a
    /// create gesture; the canvas captures the mouse so the release is received even outside the
    /// stage.
    /// </summary>
    void StageCanvas_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var hit = UIHelpers.FindAncestor<VideoWindow>(e.OriginalSource as DependencyObject);
        if (hit is not null) return;
        if (!CanModify) return;
        if (isDragging || isResizing) return;

        SelectedTile = null;
        ClearSnapPreview();

        isCreating = true;
        createHasMoved = false;
        createStartMousePos = e.GetPosition(StageCanvas);
        CreatePreviewVisible = false;
        StageCanvas.CaptureMouse();
        e.Handled = true;
    }

    void StageCanvas_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!isCreating) return;

        isCreating = false;
        StageCanvas.ReleaseMouseCapture();
        CreatePreviewVisible = false;

        // A press and release that never passed the create threshold creates nothing.
        if (!createHasMoved)
        {
            e.Handled = true;
            return;
        }

        var mousePos = e.GetPosition(StageCanvas);
        if (TryGetCellRectFromDrag(createStartMousePos, mousePos, out var cellX, out var cellY, out var cellsWide, out var cellsHigh))
        {
            // The layout switches to Custom before the event is raised, so a tile added by a
            // handler is not moved by the automatic layout that the collection change schedules.
            UseCustomLayout();
            CreateTileRequested?.Invoke(this, new CreateTileEventArgs(cellX, cellY, cellsWide, cellsHigh));
        }

        e.Handled = true;
    }

    void StageCanvas_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        var mousePos = e.GetPosition(StageCanvas);
        // The cursor effect follows the mouse over the whole canvas, whether or not a gesture is
        // running.
        UpdateCursorEffect(mousePos);

        if (!isCreating) return;

        if (!createHasMoved)
        {
            var delta = mousePos - createStartMousePos;
            // The gesture becomes a create drag once it moves 6 px on either axis; only then does
            // the preview appear.
            if (Math.Abs(delta.X) < CreateDragThresholdPx && Math.Abs(delta.Y) < CreateDragThresholdPx)
            {
                return;
            }

            createHasMoved = true;
            CreatePreviewVisible = true;
        }

        UpdateCreatePreview(createStartMousePos, mousePos);
        e.Handled = true;
    }

    void StageCanvas_MouseEnter(object sender, MouseEventArgs e)
    {
        if (!ShowCursorEffect) return;

        var mousePos = e.GetPosition(StageCanvas);
        UpdateCursorEffect(mousePos);
        AnimateCursorBubble(0.50, 120);
    }

    void StageCanvas_MouseLeave(object sender, MouseEventArgs e)
    {
        AnimateCursorBubble(0, 90);
        ResetGridDotEffects();
    }

    void AnimateCursorBubble(double opacity, int durationMilliseconds)
    {
        var animation = new DoubleAnimation
        {
            To = opacity,
            Duration = TimeSpan.FromMilliseconds(durationMilliseconds),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };

        CursorBubble.BeginAnimation(OpacityProperty, animation);
    }

    /// <summary>
    /// Centres the cursor bubble on the pointer and rescales the grid dots around it; nothing
    /// happens while ShowCursorEffect is false.
    /// </summary>
    void UpdateCursorEffect(Point position)
    {
        if (!ShowCursorEffect) return;

        Canvas.SetLeft(CursorBubble, position.X - CursorBubble.Width / 2);
        Canvas.SetTop(CursorBubble, position.Y - CursorBubble.Height / 2);
        UpdateGridDotEffects(position);
    }

    /// <summary>
    /// Scales each dot by how close it is to the cursor, using smoothstep easing t²(3−2t) on t = 1
    /// − distance/radius. A dot under the cursor reaches 1.65; one half a radius away gets t = 0.5,
    /// eased 0.5, so scale 1.325; at the radius or beyond it stays at 1.
    /// </summary>
    void UpdateGridDotEffects(Point cursorPosition)
    {
        if (GridCount <= 0) return;

        var cellW = StageCanvas.ActualWidth / GridCount;
        var cellH = StageCanvas.ActualHeight / GridCount;
        var influenceRadius = Math.Max(40, Math.Min(cellW, cellH) * CursorDotInfluenceCells);

        foreach (var ellipse in GridOverlay.Children.OfType<Ellipse>())
        {
            if (ellipse.RenderTransform is not ScaleTransform scale) continue;

            var x = Canvas.GetLeft(ellipse) + ellipse.Width / 2;
            var y = Canvas.GetTop(ellipse) + ellipse.Height / 2;
            var distance = (cursorPosition - new Point(x, y)).Length;
            var t = 1 - Clamp01(distance / influenceRadius);
            var eased = t * t * (3 - 2 * t);
            var value = 1 + (CursorDotMaxScale - 1) * eased;

            // An animation from ResetGridDotEffects would override the local values set below, so
            // it is removed first.
            if (scale.HasAnimatedProperties)
            {
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            }

            scale.ScaleX = value;
            scale.ScaleY = value;
        }
    }

    /// <summary>
    /// Animates every dot back to normal size over 90 ms when the cursor leaves the canvas.
    /// </summary>
    void ResetGridDotEffects()
    {
        var animation = new DoubleAnimation
        {
            To = 1,
            Duration = TimeSpan.FromMilliseconds(90),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };

        foreach (var ellipse in GridOverlay.Children.OfType<Ellipse>())
        {
            if (ellipse.RenderTransform is not ScaleTransform scale) continue;

            scale.BeginAnimation(ScaleTransform.ScaleXProperty, animation);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, animation);
        }
    }

    /// <summary>
    /// Loading can follow an earlier unload, which removed the collection subscription, so it is
    /// re-attached here; the host window's Closed handler is removed before being added so it is
    /// never registered twice.
    /// </summary>
    void StageControl_Loaded(object sender, RoutedEventArgs e)
    {
        isUnloaded = false;
        DetachTiles();
        AttachTiles(Tiles);

        hostWindow = Window.GetWindow(this);
        if (hostWindow is not null)
        {
            hostWindow.Closed -= HostWindow_Closed;
            hostWindow.Closed += HostWindow_Closed;
        }

        StageWidth = StageCanvas.ActualWidth;
        StageHeight = StageCanvas.ActualHeight;

        RedrawGrid();
    }

    /// <summary>
    /// The grid redraw is queued at Loaded priority so that it runs after the pending layout pass,
    /// when the canvas has its new actual size.
    /// </summary>
    void StageControl_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        StageWidth = StageCanvas.ActualWidth;
        StageHeight = StageCanvas.ActualHeight;

        Dispatcher.BeginInvoke(RedrawGrid, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    void StageControl_Unloaded(object sender, RoutedEventArgs e)
    {
        isUnloaded = true;
        DetachAllItemHandlers();
        DetachTiles();
        if (hostWindow is not null)
        {
            hostWindow.Closed -= HostWindow_Closed;
            hostWindow = null;
        }
    }

    /// <summary>
    /// New tiles whose Z index is 0 or already used get a value above the current maximum and are
    /// then renumbered, so every tile ends up with a distinct Z and new tiles start on top.
    /// Removing the selected tile clears the selection; any change then schedules a layout.
    /// </summary>
    void Tiles_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems is not null && Tiles is not null)
        {
            // The collection already contains the new items here, so the maximum includes their
            // own Z values.
            var maxZ = Tiles.Count == 0 ? 0 : Tiles.Max(t => t.ZIndex);
            foreach (var added in e.NewItems.OfType<VideoWindow>())
            {
                if (Tiles.Any(t => !ReferenceEquals(t, added) && t.ZIndex == added.ZIndex) || added.ZIndex == 0)
                {
                    maxZ += 1;
                    added.ZIndex = maxZ;
                }
            }

            NormalizeZIndices();
        }
        else if (e.Action == NotifyCollectionChangedAction.Remove && e.OldItems is not null)
        {
            foreach (var removed in e.OldItems.OfType<VideoWindow>())
            {
                if (SelectedTile is not null && ReferenceEquals(SelectedTile, removed))
                {
                    SelectedTile = null;
                }
            }
        }

        RequestLayout();
    }

    /// <summary>
    /// Converts two pixel corners into a cell rectangle that covers both points: the low edges
    /// round down and the high edges round up. With 50 px cells, x = 70 and x = 160 give columns 1
    /// to 4, so 3 cells wide. The result is clamped to the grid and is always at least one cell on
    /// each axis.
    /// </summary>
    bool TryGetCellRectFromDrag(Point a, Point b, out int cellX, out int cellY, out int cellsWide, out int cellsHigh)
    {
        cellX = 0;
        cellY = 0;
        cellsWide = 0;
        cellsHigh = 0;

        var metrics = GetCellSize();
        if (metrics.CellW <= 0 || metrics.CellH <= 0)
        {
            return false;
        }

        var minX = Math.Min(a.X, b.X);
        var minY = Math.Min(a.Y, b.Y);
        var maxX = Math.Max(a.X, b.X);
        var maxY = Math.Max(a.Y, b.Y);

        var left = (int)Math.Floor(minX / metrics.CellW);
        var top = (int)Math.Floor(minY / metrics.CellH);
        var right = (int)Math.Ceiling(maxX / metrics.CellW);
        var bottom = (int)Math.Ceiling(maxY / metrics.CellH);

        left = Math.Max(0, Math.Min(GridCount - 1, left));
        top = Math.Max(0, Math.Min(GridCount - 1, top));
        // Forcing right above left keeps a drag along or outside the grid edge from giving a width
        // of zero.
        right = Math.Max(left + 1, Math.Min(GridCount, right));
        bottom = Math.Max(top + 1, Math.Min(GridCount, bottom));

        cellX = left;
        cellY = top;
        cellsWide = right - left;
        cellsHigh = bottom - top;
        return cellsWide > 0 && cellsHigh > 0;
    }

    void UpdateCreatePreview(Point start, Point current)
    {
        if (!TryGetCellRectFromDrag(start, current, out var cellX, out var cellY, out var cellsWide, out var cellsHigh))
        {
            CreatePreviewVisible = false;
            return;
        }

        CreatePreviewRect = new Int32Rect(cellX, cellY, cellsWide, cellsHigh);
        CreatePreviewVisible = true;
    }

    /// <summary>
    /// Cell rectangle of a tile drawn on empty canvas, passed to CreateTileRequested handlers,
    /// which do the actual creating.
    /// </summary>
    public sealed class CreateTileEventArgs(int cellX, int cellY, int cellsWide, int cellsHigh) : EventArgs
    {
        public int CellsHigh { get; } = cellsHigh;
        public int CellsWide { get; } = cellsWide;
        public int CellX { get; } = cellX;
        public int CellY { get; } = cellY;
    }

    /// <summary>
    /// Pixel size of one grid cell; both values are 0 when the stage cannot be measured.
    /// </summary>
    readonly struct GridMetrics(double cellW, double cellH)
    {
        public double CellH { get; } = cellH;

        public double CellW { get; } = cellW;
    }

    /// <summary>
    /// Snap zones of a drag; None means the tile is placed freely at its rounded cell position.
    /// </summary>
    enum SnapMode
    {
        None,
        Left,
        Right,
        Top
    }
}
