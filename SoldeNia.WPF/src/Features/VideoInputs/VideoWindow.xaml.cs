/*
 * Backs one video tile on the stage. Dependency properties hold its grid cell, span, pin, z-order
 * and live-resize state, and many bind two-way so changes flow back to their source. Choosing an
 * input kind disposes the current input and asks the factory for a new one. Closing raises
 * CloseRequested first and then disposes the input. Selection, the menu items and the close button
 * reach the host only as events. The pin button toggles IsPinned, which ResizeThumbBehavior checks
 * before letting the tile change size.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace SoldeNia.WPF.Features.VideoInputs
{
    public partial class VideoWindow : UserControl
    {
        /// <summary>
        /// Defaults to true. ResizeThumbBehavior ignores drags on a tile whose CanModify is false.
        /// Unlike the grid properties, it is not two-way by default.
        /// </summary>
        public static readonly DependencyProperty CanModifyProperty =
            DependencyProperty.Register(nameof(CanModify), typeof(bool), typeof(VideoWindow),
                new PropertyMetadata(true));

        /// <summary>
        /// Vertical span in grid cells, defaulting to one. It is two-way by default, so the span
        /// written at the end of a resize flows back to a bound source.
        /// </summary>
        public static readonly DependencyProperty CellsHighProperty =
            DependencyProperty.Register(nameof(CellsHigh), typeof(int), typeof(VideoWindow),
                new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty CellsWideProperty =
            DependencyProperty.Register(nameof(CellsWide), typeof(int), typeof(VideoWindow),
                new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// Column of the tile's left edge in grid cells. ResizeThumbBehavior caps the width so that
        /// CellX plus CellsWide stays within its grid count.
        /// </summary>
        public static readonly DependencyProperty CellXProperty =
            DependencyProperty.Register(nameof(CellX), typeof(int), typeof(VideoWindow),
                new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// Row of the tile's top edge in grid cells; it caps the height the same way CellX caps the
        /// width.
        /// </summary>
        public static readonly DependencyProperty CellYProperty =
            DependencyProperty.Register(nameof(CellY), typeof(int), typeof(VideoWindow),
                new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// True once the wrapped input has produced a video frame / live signal.
        public static readonly DependencyProperty HasVideoProperty =
            DependencyProperty.Register(nameof(HasVideo), typeof(bool), typeof(VideoWindow),
                new FrameworkPropertyMetadata(false));

        /// <summary>
        /// Set true by ResizeThumbBehavior when a drag starts and reset by its cleanup, while
        /// LiveWidthPx and LiveHeightPx hold the dragged size.
        /// </summary>
        public static readonly DependencyProperty IsLiveSizingProperty =
            DependencyProperty.Register(nameof(IsLiveSizing), typeof(bool), typeof(VideoWindow),
                new FrameworkPropertyMetadata(false));

        /// <summary>
        /// Toggled by the pin button. While it is true, ResizeThumbBehavior plays
        /// PlayPinnedFeedback instead of resizing.
        /// </summary>
        public static readonly DependencyProperty IsPinnedProperty =
            DependencyProperty.Register(nameof(IsPinned), typeof(bool), typeof(VideoWindow),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// Its change callback raises BringToFrontRequested only when the value turns true.
        /// </summary>
        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register(nameof(IsSelected), typeof(bool), typeof(VideoWindow),
                new PropertyMetadata(false, IsSelected_Changed));

        public static readonly DependencyProperty IsSnappedProperty =
            DependencyProperty.Register(nameof(IsSnapped), typeof(bool), typeof(VideoWindow),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// Transient live-resize size in device-independent pixels. NaN outside a resize drag.
        /// </summary>
        public static readonly DependencyProperty LiveHeightPxProperty =
            DependencyProperty.Register(nameof(LiveHeightPx), typeof(double), typeof(VideoWindow),
                new FrameworkPropertyMetadata(double.NaN));

        /// <summary>
        /// Width partner of LiveHeightPx. It is set on drag start and on each move, and reset to
        /// NaN by the behavior's cleanup.
        /// </summary>
        public static readonly DependencyProperty LiveWidthPxProperty =
            DependencyProperty.Register(nameof(LiveWidthPx), typeof(double), typeof(VideoWindow),
                new FrameworkPropertyMetadata(double.NaN));

        public static readonly DependencyProperty PreSnapCellsHighProperty =
            DependencyProperty.Register(nameof(PreSnapCellsHigh), typeof(int), typeof(VideoWindow),
                new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty PreSnapCellsWideProperty =
            DependencyProperty.Register(nameof(PreSnapCellsWide), typeof(int), typeof(VideoWindow),
                new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty PreSnapCellXProperty =
            DependencyProperty.Register(nameof(PreSnapCellX), typeof(int), typeof(VideoWindow),
                new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty PreSnapCellYProperty =
            DependencyProperty.Register(nameof(PreSnapCellY), typeof(int), typeof(VideoWindow),
                new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// Holds the input opened for the current kind. It is cleared before disposal, both on a
        /// kind change and on close, so a change that arrives during that disposal finds nothing to
        /// dispose again.
        /// </summary>
        public static readonly DependencyProperty SelectedInputProperty =
            DependencyProperty.Register(nameof(SelectedInput), typeof(IVideoInput), typeof(VideoWindow),
                new PropertyMetadata(null));

        /// <summary>
        /// Starts at None, so no input opens until a kind is set. WPF calls the change callback
        /// only when the value differs, so setting the same kind again does not reopen the input.
        /// </summary>
        public static readonly DependencyProperty SelectedInputTypeProperty =
            DependencyProperty.Register(nameof(SelectedInputType), typeof(VideoInputKind), typeof(VideoWindow),
                new PropertyMetadata(VideoInputKind.None, SelectedInputType_Changed));

        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(VideoWindow),
                new FrameworkPropertyMetadata(string.Empty));

        /// <summary>
        /// When this is null, a kind change only disposes the old input and opens nothing.
        /// </summary>
        public static readonly DependencyProperty VideoInputFactoryProperty =
            DependencyProperty.Register(nameof(VideoInputFactory), typeof(IVideoInputFactory), typeof(VideoWindow),
                new PropertyMetadata(null));

        /// <summary>
        /// Two-way by default. The tile does not change this value itself; bring-to-front and
        /// send-to-back are only raised as events.
        /// </summary>
        public static readonly DependencyProperty ZIndexProperty =
            DependencyProperty.Register(nameof(ZIndex), typeof(int), typeof(VideoWindow),
                new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public VideoWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Raised by the bring-to-front menu item and whenever the tile becomes selected.
        /// </summary>
        public event EventHandler BringToFrontRequested;

        /// <summary>
        /// Raised by the close button after SelectedInput is cleared and before the old input's
        /// disposal is awaited.
        /// </summary>
        public event EventHandler CloseRequested;

        public event EventHandler SendToBackRequested;

        public bool CanModify
        {
            get => (bool)GetValue(CanModifyProperty);
            set => SetValue(CanModifyProperty, value);
        }

        public int CellsHigh
        {
            get => (int)GetValue(CellsHighProperty);
            set => SetValue(CellsHighProperty, value);
        }

        public int CellsWide
        {
            get => (int)GetValue(CellsWideProperty);
            set => SetValue(CellsWideProperty, value);
        }

        public int CellX
        {
            get => (int)GetValue(CellXProperty);
            set => SetValue(CellXProperty, value);
        }

        public int CellY
        {
            get => (int)GetValue(CellYProperty);
            set => SetValue(CellYProperty, value);
        }

        public bool HasVideo
        {
            get => (bool)GetValue(HasVideoProperty);
            set => SetValue(HasVideoProperty, value);
        }

        public bool IsLiveSizing
        {
            get => (bool)GetValue(IsLiveSizingProperty);
            set => SetValue(IsLiveSizingProperty, value);
        }

        public bool IsPinned
        {
            get => (bool)GetValue(IsPinnedProperty);
            set => SetValue(IsPinnedProperty, value);
        }

        public bool IsSelected
        {
            get => (bool)GetValue(IsSelectedProperty);
            set => SetValue(IsSelectedProperty, value);
        }

        public bool IsSnapped
        {
            get => (bool)GetValue(IsSnappedProperty);
            set => SetValue(IsSnappedProperty, value);
        }

        /// <summary>
        /// A fixed two-item list, created once per tile, that does not consult VideoInputFactory.
        /// </summary>
        public IEnumerable<VideoInputKind> InputTypes { get; } =
        [
            VideoInputKind.None,
            VideoInputKind.Rayfin
        ];

        public double LiveHeightPx
        {
            get => (double)GetValue(LiveHeightPxProperty);
            set => SetValue(LiveHeightPxProperty, value);
        }

        public double LiveWidthPx
        {
            get => (double)GetValue(LiveWidthPxProperty);
            set => SetValue(LiveWidthPxProperty, value);
        }

        public int PreSnapCellsHigh
        {
            get => (int)GetValue(PreSnapCellsHighProperty);
            set => SetValue(PreSnapCellsHighProperty, value);
        }

        public int PreSnapCellsWide
        {
            get => (int)GetValue(PreSnapCellsWideProperty);
            set => SetValue(PreSnapCellsWideProperty, value);
        }

        public int PreSnapCellX
        {
            get => (int)GetValue(PreSnapCellXProperty);
            set => SetValue(PreSnapCellXProperty, value);
        }

        public int PreSnapCellY
        {
            get => (int)GetValue(PreSnapCellYProperty);
            set => SetValue(PreSnapCellYProperty, value);
        }

        public IVideoInput SelectedInput
        {
            get => (IVideoInput)GetValue(SelectedInputProperty);
            set => SetValue(SelectedInputProperty, value);
        }

        public VideoInputKind SelectedInputType
        {
            get => (VideoInputKind)GetValue(SelectedInputTypeProperty);
            set => SetValue(SelectedInputTypeProperty, value);
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public IVideoInputFactory VideoInputFactory
        {
            get => (IVideoInputFactory)GetValue(VideoInputFactoryProperty);
            set => SetValue(VideoInputFactoryProperty, value);
        }

        public int ZIndex
        {
            get => (int)GetValue(ZIndexProperty);
            set => SetValue(ZIndexProperty, value);
        }

        public void PlayPinnedFeedback()
        {
            // Without a PinnedFeedbackStoryboard resource, the call does nothing.
            if (Resources["PinnedFeedbackStoryboard"] is not Storyboard storyboard)
            {
                return;
            }

            // Each call begins its own clone, so a call made while an earlier run plays starts a
            // separate copy. The true argument makes that copy controllable.
            storyboard.Clone().Begin(this, true);
        }

        // A tile that becomes selected comes to the front of the stage.
        private static void IsSelected_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is VideoWindow { IsSelected: true } tile)
            {
                tile.BringToFrontRequested?.Invoke(tile, EventArgs.Empty);
            }
        }

        // Another input type: the old input is let go, and the factory opens the new one for the tile.
        // A kind the factory refuses, or no camera or card to open, leaves the tile without video.
        private static async void SelectedInputType_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var tile = (VideoWindow)d;
            var kind = (VideoInputKind)e.NewValue;
            // The old input is captured, and SelectedInput and HasVideo are cleared synchronously,
            // so the tile shows no video before any await.
            IVideoInput old = tile.SelectedInput;
            tile.SelectedInput = null;
            tile.HasVideo = false;

            if (old != null)
            {
                try
                {
                    // The callback is async void, so WPF's property change returns at this await
                    // while disposal runs. A disposal failure is swallowed, so the new kind is
                    // still tried.
                    await old.DisposeAsync();
                }
                catch (Exception)
                {
                }
            }

            // SelectedInputType is read again because another change may have landed during the
            // await. For example, if the kind goes back to None while the old input disposes, the
            // Rayfin pass stops here instead of opening an input the tile no longer wants.
            if (kind == VideoInputKind.None || tile.VideoInputFactory == null || tile.SelectedInputType != kind)
            {
                return;
            }

            try
            {
                // HasVideo turns true only after Create returns, so a throwing factory leaves it
                // false. InvalidOperationException and ArgumentException are swallowed; any other
                // exception escapes this async void method.
                tile.SelectedInput = tile.VideoInputFactory.Create(kind);
                tile.HasVideo = true;
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
            {
            }
        }

        private void BringToFrontMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Marking the event handled stops the routed click from bubbling further up the tree.
            BringToFrontRequested?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }

        private async void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // The input is taken and cleared before CloseRequested, so a handler sees a tile with
            // no input. SelectedInputType is left unchanged, and a disposal failure afterwards is
            // ignored.
            IVideoInput input = SelectedInput;
            SelectedInput = null;

            CloseRequested?.Invoke(this, EventArgs.Empty);
            e.Handled = true;

            if (input == null)
            {
                return;
            }

            try
            {
                await input.DisposeAsync();
            }
            catch (Exception)
            {
            }
        }

        private void PinButton_Click(object sender, RoutedEventArgs e)
        {
            // The new value flows back through the two-way default binding. While the tile is
            // pinned, the resize thumb refuses to resize it.
            this.IsPinned = !this.IsPinned;
            e.Handled = true;
        }

        private void SendToBackMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Only raises the event; the tile does not lower its own ZIndex.
            SendToBackRequested?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }
    }
}
