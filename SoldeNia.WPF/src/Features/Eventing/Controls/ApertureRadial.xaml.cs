/*
 * Builds a ring of aperture blades as view models and keeps them in step with the control's
 * properties. Changing NumberOfBlades, Icons or Names rebuilds the whole Blades collection through
 * InitializeBlades. That method gives each blade its angle, icon, name and brushes, hooks its
 * click and applies the current ClosedPercent. Later ClosedPercent changes are pushed to the
 * existing blades without a rebuild. A blade click goes through RaiseBladeClicked, which moves the
 * selection flag to that blade and then raises the bubbling BladeClicked event.
 */
using SoldeNia.WPF.Features.Eventing.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SoldeNia.WPF.Features.Eventing.Controls
{
    /// <summary>
    /// Interaction logic for ApertureRadial.xaml
    /// </summary>
    public partial class ApertureRadial : UserControl
    {
        /// <summary>
        /// The event bubbles, so handlers on any ancestor element can catch a blade click; its
        /// source is the clicked blade's name.
        /// </summary>
        public static readonly RoutedEvent BladeClickedEvent = EventManager.RegisterRoutedEvent(nameof(BladeClicked), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ApertureRadial));
        /// <summary>
        /// The default of 100 does not run the callback, so Width and Height are tied to BaseSize
        /// only once it is set.
        /// </summary>
        public static readonly DependencyProperty BaseSizeProperty = DependencyProperty.Register(nameof(BaseSize), typeof(double), typeof(ApertureRadial), new PropertyMetadata(100.0, OnBaseSizeChanged));
        public static readonly DependencyProperty BladesProperty = DependencyProperty.Register(nameof(Blades), typeof(ObservableCollection<ApertureBladeVM>), typeof(ApertureRadial), new PropertyMetadata(new ObservableCollection<ApertureBladeVM>()));
        public static readonly DependencyProperty ClosedPercentProperty = DependencyProperty.Register("ClosedPercent", typeof(double), typeof(ApertureRadial), new PropertyMetadata(40.0, OnClosedPercentChanged));
        public static readonly DependencyProperty FillProperty = DependencyProperty.Register("Fill", typeof(Brush), typeof(ApertureRadial), new PropertyMetadata(Brushes.DodgerBlue));
        public static readonly DependencyProperty HoverFillProperty = DependencyProperty.Register("HoverFill", typeof(Brush), typeof(ApertureRadial), new PropertyMetadata(Brushes.DeepSkyBlue));
        public static readonly DependencyProperty HoverStrokeProperty = DependencyProperty.Register("HoverStroke", typeof(Brush), typeof(ApertureRadial), new PropertyMetadata(Brushes.White));
        public static readonly DependencyProperty IconsProperty = DependencyProperty.Register("Icons", typeof(IEnumerable<PathGeometry>), typeof(ApertureRadial), new PropertyMetadata(new List<PathGeometry>(), OnIconsChanged));
        public static readonly DependencyProperty NamesProperty = DependencyProperty.Register("Names", typeof(IEnumerable<string>), typeof(ApertureRadial), new PropertyMetadata(new List<string>(), OnNamesChanged));
        /// <summary>
        /// The default of 2 does not run the callback, and neither do the default Icons and Names,
        /// so no blades are built until one of these three properties changes.
        /// </summary>
        public static readonly DependencyProperty NumberOfBladesProperty = DependencyProperty.Register(nameof(NumberOfBlades), typeof(int), typeof(ApertureRadial), new PropertyMetadata(2, OnNumberOfBladesChanged));
        public static readonly DependencyProperty SelectedBladeProperty = DependencyProperty.Register("SelectedBlade", typeof(ApertureBladeVM), typeof(ApertureRadial), new PropertyMetadata(null, OnBladeSelected));
        public static readonly DependencyProperty SelectedFillProperty = DependencyProperty.Register("SelectedFill", typeof(Brush), typeof(ApertureRadial), new PropertyMetadata(Brushes.DarkBlue));
        public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register("Stroke", typeof(Brush), typeof(ApertureRadial), new PropertyMetadata(Brushes.White));
        public static readonly DependencyProperty StrokeThicknessProperty = DependencyProperty.Register("StrokeThickness", typeof(double), typeof(ApertureRadial), new PropertyMetadata(1.0));

        public ApertureRadial()
        {
            InitializeComponent();
        }

        public event RoutedEventHandler BladeClicked
        {
            add { AddHandler(BladeClickedEvent, value); }
            remove { RemoveHandler(BladeClickedEvent, value); }
        }

        public double BaseSize
        {
            get => (double)GetValue(BaseSizeProperty);
            set => SetValue(BaseSizeProperty, value);
        }

        public ObservableCollection<ApertureBladeVM> Blades
        {
            get => (ObservableCollection<ApertureBladeVM>)GetValue(BladesProperty);
            set => SetValue(BladesProperty, value);
        }

        public double ClosedPercent
        {
            get => (double)GetValue(ClosedPercentProperty);
            set => SetValue(ClosedPercentProperty, value);
        }

        public Brush Fill
        {
            get => (Brush)GetValue(FillProperty);
            set => SetValue(FillProperty, value);
        }

        public Brush HoverFill
        {
            get => (Brush)GetValue(HoverFillProperty);
            set => SetValue(HoverFillProperty, value);
        }

        public Brush HoverStroke
        {
            get => (Brush)GetValue(HoverStrokeProperty);
            set => SetValue(HoverStrokeProperty, value);
        }

        public IEnumerable<PathGeometry> Icons
        {
            get => (IEnumerable<PathGeometry>)GetValue(IconsProperty);
            set => SetValue(IconsProperty, value);
        }

        public IEnumerable<string> Names
        {
            get => (IEnumerable<string>)GetValue(NamesProperty);
            set => SetValue(NamesProperty, value);
        }

        public int NumberOfBlades
        {
            get => (int)GetValue(NumberOfBladesProperty);
            // Clamps to at least 6 only for writes through this wrapper; a direct SetValue on
            // NumberOfBladesProperty stores the value unchanged.
            set => SetValue(NumberOfBladesProperty, Math.Max(value, 6));
        }

        public ApertureBladeVM? SelectedBlade
        {
            get => (ApertureBladeVM)GetValue(SelectedBladeProperty);
            set => SetValue(SelectedBladeProperty, value);
        }

        public Brush SelectedFill
        {
            get => (Brush)GetValue(SelectedFillProperty);
            set => SetValue(SelectedFillProperty, value);
        }

        public Brush Stroke
        {
            get => (Brush)GetValue(StrokeProperty);
            set => SetValue(StrokeProperty, value);
        }

        public double StrokeThickness
        {
            get => (double)GetValue(StrokeThicknessProperty);
            set => SetValue(StrokeThicknessProperty, value);
        }

        /// <summary>
        /// Sets the same closure on every blade without changing ClosedPercent, so the next
        /// InitializeBlades reapplies ClosedPercent instead of this value.
        /// </summary>
        public void OpenCloseBlades(double closedPercent)
        {
            foreach (var blade in Blades)
            {
                blade.ClosedPercent = closedPercent;
            }
        }

        /// <summary>
        /// Sets SelectedBlade before raising the event, so handlers already see the new selection.
        /// A null blade does nothing; a click whose sender is not an ApertureBladeVM also arrives
        /// here as null.
        /// </summary>
        internal void RaiseBladeClicked(ApertureBladeVM blade)
        {
            // If no blade there is nothing to do
            if (blade == null) return;

            // Raise the event
            RoutedEventArgs newEventArgs = new(ApertureRadial.BladeClickedEvent, blade.Name);
            SelectedBlade = blade;
            RaiseEvent(newEventArgs);
        }

        /// <summary>
        /// Keeps the control square, with BaseSize as the side length.
        /// </summary>
        private static void OnBaseSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ApertureRadial)d).Width = (double)e.NewValue;
            ((ApertureRadial)d).Height = (double)e.NewValue;
        }

        /// <summary>
        /// Moves the IsSelected flag from the previous selection to the new one; setting
        /// SelectedBlade to null only clears the old flag.
        /// </summary>
        private static void OnBladeSelected(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is ApertureBladeVM old)
                old.IsSelected = false;

            if (e.NewValue is not ApertureBladeVM select)
                return;

            select.IsSelected = true;
        }

        /// <summary>
        /// Runs on every ClosedPercent change, so existing blades follow it without being rebuilt.
        /// </summary>
        private static void OnClosedPercentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ApertureRadial)d).OpenCloseBlades((double)e.NewValue);
        }

        private static void OnIconsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ApertureRadial)d).InitializeBlades();
        }

        private static void OnNamesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ApertureRadial)d).InitializeBlades();
        }

        private static void OnNumberOfBladesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ApertureRadial)d).InitializeBlades();
        }

        /// <summary>
        /// Replaces Blades with a new collection instead of editing the old one, so every rebuild
        /// yields fresh view models and drops the previous ones.
        /// </summary>
        private void InitializeBlades()
        {
            // Gives the width of one blade in degrees; with 8 blades each is 45, and the loop sets
            // their angles to −22.5, 22.5, 67.5 and so on up to 292.5.
            var angle = 360.0 / NumberOfBlades;
            var icons = Icons.ToArray();
            var names = Names.ToArray();

            Blades = new ObservableCollection<ApertureBladeVM>();
            for (int i = 0; i < NumberOfBlades; i++)
            {
                // When the lists are shorter than the blade count, the remaining blades get a null
                // icon and an empty name; extra entries are ignored.
                var icon = icons.Length > i ? icons[i] : null;
                var name = names.Length > i ? names[i] : string.Empty;
                // Fill, Stroke, HoverFill, Foreground, HoverStroke and StrokeThickness are read
                // only here, so later changes to them reach only blades built by a later rebuild.
                Blades.Add(new ApertureBladeVM
                {
                    NumberOfBlades = NumberOfBlades,
                    Angle = -angle / 2 + i * angle,
                    Icon = icon,
                    Name = name,
                    Fill = Fill,
                    Stroke = Stroke,
                    HoverFill = HoverFill,
                    Foreground = Foreground,
                    HoverStroke = HoverStroke,
                    StrokeThickness = StrokeThickness

                });
            }

            // Each click is routed back through RaiseBladeClicked with the blade that sent it.
            foreach (var blade in Blades)
            {
                blade.BladeClicked += (s, _) => RaiseBladeClicked(s as ApertureBladeVM);
            }
            // New blades start from the control's current ClosedPercent.
            OpenCloseBlades(ClosedPercent);
        }
    }
}
