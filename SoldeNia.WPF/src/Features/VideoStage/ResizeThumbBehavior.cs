/*
 * Lets a Thumb resize a VideoWindow on a grid of GridCount columns by GridCount rows laid over a
 * canvas. DragStarted captures the target, canvas, cell size and starting pixel size into fields.
 * Each DragDelta recomputes the live size from the total mouse travel since the start, clamped
 * between one cell and the canvas edge. DragCompleted rounds that size to whole cells and writes
 * the span. Cleanup clears the captured fields and the live overlay after a drop or an unload.
 */
using Microsoft.Xaml.Behaviors;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using SoldeNia.WPF.Features.VideoInputs;
using SoldeNia.WPF.Shared.Abstractions;

namespace SoldeNia.WPF.Features.VideoStage
{
    // Drives a VideoWindow's LiveWidthPx/LiveHeightPx from the associated Thumb's drag events,
    // snapping to grid cells on DragCompleted.
    //
    // Live resize only pushes LiveWidthPx/LiveHeightPx as a render-time overlay; on release we compute
    // target cells and write CellsWide/CellsHigh.
    public sealed class ResizeThumbBehavior : Behavior<Thumb>
    {
        public static readonly DependencyProperty GridCountProperty =
            DependencyProperty.Register(nameof(GridCount), typeof(int), typeof(ResizeThumbBehavior),
                new PropertyMetadata(12));

        public static readonly DependencyProperty StageCanvasProperty =
            DependencyProperty.Register(nameof(StageCanvas), typeof(Canvas), typeof(ResizeThumbBehavior),
                new PropertyMetadata(null));

        public static readonly DependencyProperty TargetProperty =
            DependencyProperty.Register(nameof(Target), typeof(VideoWindow), typeof(ResizeThumbBehavior),
                new PropertyMetadata(null));

        /// <summary>
        /// Pixel height of one cell, captured at drag start. Cleanup resets it to zero, and the
        /// delta and completion handlers treat zero as nothing to do.
        /// </summary>
        private double cellH;

        private double cellW;

        /// <summary>
        /// At least 1 once a drag starts, so dividing the canvas by it never divides by zero.
        /// </summary>
        private int gridCount;

        private Canvas stageCanvas;

        private double startHeightPx;

        /// <summary>
        /// Mouse position relative to the canvas at drag start. Each delta is measured from here
        /// rather than from the previous event, so a step depends only on the start and current
        /// positions.
        /// </summary>
        private Point startMousePos;

        private double startWidthPx;

        /// <summary>
        /// The tile captured for this drag. OnDragDelta still reads the Target property for its
        /// pinned check.
        /// </summary>
        private VideoWindow target;

        public int GridCount
        {
            get => (int)GetValue(GridCountProperty);
            set => SetValue(GridCountProperty, value);
        }

        public Canvas StageCanvas
        {
            get => (Canvas)GetValue(StageCanvasProperty);
            set => SetValue(StageCanvasProperty, value);
        }

        public VideoWindow Target
        {
            get => (VideoWindow)GetValue(TargetProperty);
            set => SetValue(TargetProperty, value);
        }

        /// <summary>
        /// An element that is already loaded will not raise Loaded again, so in that case the stage
        /// is resolved at once.
        /// </summary>
        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.Loaded += OnLoaded;
            AssociatedObject.Unloaded += OnUnloaded;
            AssociatedObject.DragStarted += OnDragStarted;
            AssociatedObject.DragDelta += OnDragDelta;
            AssociatedObject.DragCompleted += OnDragCompleted;

            if (AssociatedObject.IsLoaded)
            {
                ResolveStage();
            }
        }

        /// <summary>
        /// Resetting the live size to NaN and IsLiveSizing to false lets the tile fall back to its
        /// cell span.
        /// </summary>
        private void Cleanup()
        {
            if (target != null)
            {
                target.IsLiveSizing = false;
                target.LiveWidthPx = double.NaN;
                target.LiveHeightPx = double.NaN;
            }

            target = null;
            stageCanvas = null;
            cellW = 0;
            cellH = 0;
        }

        private void OnDragCompleted(object sender, DragCompletedEventArgs e)
        {
            if (target == null || !target.CanModify || stageCanvas == null)
            {
                return;
            }

            // A zero cell size means the drag started on a canvas with no size yet, so only the
            // captured state is cleared.
            if (cellW <= 0 || cellH <= 0)
            {
                Cleanup();
                return;
            }

            AssociatedObject.FindAncestor<StageControl>()?.UseCustomLayout();

            // Compute target cell extents from live px.
            int targetCellsWide = (int)System.Math.Round(target.LiveWidthPx / cellW);
            // Example: a LiveWidthPx of 440 with cells 100 wide gives 4.4, which rounds to 4. A
            // value of 450 gives 4.5, which also rounds to 4, because Math.Round rounds halves to
            // even.
            int targetCellsHigh = (int)System.Math.Round(target.LiveHeightPx / cellH);

            targetCellsWide = System.Math.Max(1, targetCellsWide);
            targetCellsHigh = System.Math.Max(1, targetCellsHigh);

            // Edge caps so the window stays on the canvas at its current CellX/CellY.
            int maxCellsWide = System.Math.Max(1, gridCount - target.CellX);
            // Example: CellX 10 on a 12-cell grid allows at most 2 cells. The Max keeps one cell
            // even when CellX is already at or past the grid count.
            int maxCellsHigh = System.Math.Max(1, gridCount - target.CellY);

            target.CellsWide = System.Math.Min(maxCellsWide, targetCellsWide);
            target.CellsHigh = System.Math.Min(maxCellsHigh, targetCellsHigh);

            Cleanup();
            e.Handled = true;
        }

        private void OnDragDelta(object sender, DragDeltaEventArgs e)
        {
            if (target == null || !target.CanModify || stageCanvas == null)
            {
                return;
            }

            if (cellW <= 0 || cellH <= 0)
            {
                return;
            }

            VideoWindow current = this.Target;
            // A tile pinned mid-drag plays the feedback on every move and keeps its last live
            // size.
            if (current is not null && current.IsPinned)
            {
                current.PlayPinnedFeedback();

                return;
            }

            Point currentMousePos = Mouse.GetPosition(stageCanvas);

            // Mouse moved forward (positive) - grow.
            // Mouse moved backward (negative) - shrink.
            double deltaX = currentMousePos.X - startMousePos.X;
            double deltaY = currentMousePos.Y - startMousePos.Y;

            double newWidthPx = startWidthPx + deltaX;
            double newHeightPx = startHeightPx + deltaY;

            // Floor at 1 cell.
            newWidthPx = System.Math.Max(cellW, newWidthPx);
            newHeightPx = System.Math.Max(cellH, newHeightPx);

            // Cap growth so the window's far edge stays on the canvas.
            double x = target.CellX * cellW;
            double y = target.CellY * cellH;

            // The Max keeps the cap at least one cell, so it never falls below the floor set
            // above, even for a tile that starts past the canvas edge.
            double maxWidthPx = System.Math.Max(cellW, stageCanvas.ActualWidth - x);
            double maxHeightPx = System.Math.Max(cellH, stageCanvas.ActualHeight - y);

            newWidthPx = System.Math.Min(maxWidthPx, newWidthPx);
            newHeightPx = System.Math.Min(maxHeightPx, newHeightPx);

            target.LiveWidthPx = newWidthPx;
            target.LiveHeightPx = newHeightPx;

            e.Handled = true;
        }

        private void OnDragStarted(object sender, DragStartedEventArgs e)
        {
            VideoWindow current = this.Target;
            if (current is null || !current.CanModify)
            {
                return;
            }

            // A pinned tile only plays feedback, and nothing is captured for this drag.
            if (current.IsPinned)
            {
                current.PlayPinnedFeedback();

                return;
            }

            target = this.Target;
            stageCanvas = this.StageCanvas;
            // Clamping to at least 1 stops a zero or negative GridCount from dividing by zero
            // below.
            gridCount = System.Math.Max(1, this.GridCount);

            if (target == null || stageCanvas == null)
            {
                return;
            }

            cellW = stageCanvas.ActualWidth / gridCount;
            cellH = stageCanvas.ActualHeight / gridCount;
            // An unmeasured canvas (ActualWidth 0) stops here, before IsLiveSizing or any live
            // size is set.
            if (cellW <= 0 || cellH <= 0)
            {
                return;
            }

            startMousePos = Mouse.GetPosition(stageCanvas);

            // Use current cell extents (the source of truth) converted to px as the starting size.
            startWidthPx = System.Math.Max(cellW, target.CellsWide * cellW);
            // Converting the cell span to pixels makes the drag start from the tile's committed
            // size. The Max keeps it at least one cell even if CellsHigh is 0.
            startHeightPx = System.Math.Max(cellH, target.CellsHigh * cellH);

            target.IsLiveSizing = true;
            target.LiveWidthPx = startWidthPx;
            target.LiveHeightPx = startHeightPx;

            e.Handled = true;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            ResolveStage();
            if (StageCanvas == null)
            {
                // Template may not be applied yet at Loaded time; retry once at Loaded priority.
                AssociatedObject.Dispatcher.BeginInvoke(new Action(ResolveStage), System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }

        // An unloaded thumb keeps its handlers, so it resizes again when it is loaded again; a live
        // resize in progress is dropped.
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            Cleanup();
        }

        /// <summary>
        /// Unsubscribing from every thumb event means a later drag no longer reaches this behavior.
        /// </summary>
        protected override void OnDetaching()
        {
            AssociatedObject.Loaded -= OnLoaded;
            AssociatedObject.Unloaded -= OnUnloaded;
            AssociatedObject.DragStarted -= OnDragStarted;
            AssociatedObject.DragDelta -= OnDragDelta;
            AssociatedObject.DragCompleted -= OnDragCompleted;
            base.OnDetaching();
        }

        /// <summary>
        /// Looks up the hosting StageControl through the visual tree, falling back to the TemplatedParent,
        /// and takes its grid count and canvas.
        /// </summary>
        private void ResolveStage()
        {
            StageControl host = AssociatedObject.FindAncestor<StageControl>();
            if (host == null)
            {
                host = AssociatedObject?.TemplatedParent as StageControl;
            }

            // Falls back to 12, the property's own default, when no StageControl is found.
            GridCount = host?.GridCount ?? 12;
            StageCanvas = host?.StageCanvasElement;
        }
    }
}
