/*
 * Computes the outline points of one blade of a radial aperture control; the blade's shape changes
 * as the aperture opens and closes. Setting NumberOfBlades runs CalculateArcEnd, which derives the
 * arc end, base line, open angle and arc center from the angle per blade. It then runs
 * CalculateCorner, which places the moving corner for the current ClosedPercent. Setting
 * ClosedPercent alone reruns only CalculateCorner, so both methods share the private geometry
 * fields and CalculateArcEnd has to run first whenever the blade count changes. All geometry uses
 * a radius of 50 with the top of the circle at (0, -50).
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SoldeNia.WPF.Features.Eventing.Controls
{
    /// <summary>
    /// Interaction logic for ApertureBlade.xaml
    /// </summary>
    public partial class ApertureBlade : UserControl
    {
        public static readonly DependencyProperty AngleProperty =
            DependencyProperty.Register("Angle", typeof(double), typeof(ApertureBlade), new PropertyMetadata(0.0));

        public static readonly DependencyProperty ArcEndProperty =
            DependencyProperty.Register("ArcEnd", typeof(Point), typeof(ApertureBlade), new PropertyMetadata(new Point(40, -40)));

        /// <summary>
        /// AffectsRender makes a closure change redraw the blade, and the callback recomputes
        /// Corner, IconCenter and the icon's opacity.
        /// </summary>
        public static readonly DependencyProperty ClosedPercentProperty =
            DependencyProperty.Register("ClosedPercent", typeof(double), typeof(ApertureBlade), new FrameworkPropertyMetadata(40.0, FrameworkPropertyMetadataOptions.AffectsRender, OnClosedPercentChanged));

        public static readonly DependencyProperty CornerProperty =
            DependencyProperty.Register("Corner", typeof(Point), typeof(ApertureBlade), new PropertyMetadata(new Point()));

        public static readonly DependencyProperty FillProperty =
            DependencyProperty.Register("Fill", typeof(Brush), typeof(ApertureBlade), new PropertyMetadata(Brushes.DodgerBlue));

        public static readonly DependencyProperty HoverFillProperty =
            DependencyProperty.Register("HoverFill", typeof(Brush), typeof(ApertureBlade), new PropertyMetadata(Brushes.DeepSkyBlue));

        public static readonly DependencyProperty HoverStrokeProperty =
            DependencyProperty.Register("HoverStroke", typeof(Brush), typeof(ApertureBlade), new PropertyMetadata(Brushes.White));

        public static readonly DependencyProperty IconCenterProperty =
            DependencyProperty.Register("IconCenter", typeof(Point), typeof(ApertureBlade), new PropertyMetadata(new Point()));

        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register("Icon", typeof(PathGeometry), typeof(ApertureBlade), new FrameworkPropertyMetadata(new PathGeometry(), FrameworkPropertyMetadataOptions.AffectsRender, OnIconChanged));

        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register("Label", typeof(string), typeof(ApertureBlade), new PropertyMetadata(string.Empty));

        /// <summary>
        /// The default of 2 never reaches the callback, so the geometry fields keep their initial
        /// values until NumberOfBlades is set; once it is set, values under 6 are raised to 6 by
        /// CalculateArcEnd.
        /// </summary>
        public static readonly DependencyProperty NumberOfBladesProperty =
            DependencyProperty.Register("NumberOfBlades", typeof(int), typeof(ApertureBlade), new PropertyMetadata(2, OnNumberOfBladesChanged));

        public static readonly DependencyProperty ParentWidthProperty =
            DependencyProperty.Register("ParentWidth", typeof(double), typeof(ApertureBlade), new PropertyMetadata(100.0, OnParentWidthChanged));

        public static readonly DependencyProperty ScaleProperty =
            DependencyProperty.Register("Scale", typeof(double), typeof(ApertureBlade), new PropertyMetadata(1.0));

        public static readonly DependencyProperty StrokeProperty =
            DependencyProperty.Register("Stroke", typeof(Brush), typeof(ApertureBlade), new PropertyMetadata(Brushes.White));

        public static readonly DependencyProperty StrokeThicknessProperty =
            DependencyProperty.Register("StrokeThickness", typeof(double), typeof(ApertureBlade), new PropertyMetadata(1.0));
        /// <summary>
        /// Closure angle in degrees at 100 percent closed; at 0 percent the closure angle equals
        /// openAngle.
        /// </summary>
        private const double ClosedAngle = 90.0;
        /// <summary>
        /// These start values are used until CalculateArcEnd first runs. baseLine is the vector
        /// from the circle top (0, -50) to ArcEnd, internalAngle is the angle per blade, and
        /// openAngle is baseLine's direction in degrees.
        /// </summary>
        private Point baseLine = new(40, 40);
        private Point centerOfArc = new(20, 45);
        private double internalAngle = 45.0;
        private double openAngle = 27.0;

        public ApertureBlade()
        {
            InitializeComponent();
        }

        public double Angle
        {
            get => (double)GetValue(AngleProperty);
            set => SetValue(AngleProperty, value);
        }

        public Point ArcEnd
        {
            get => (Point)GetValue(ArcEndProperty);
            set => SetValue(ArcEndProperty, value);
        }

        public double ClosedPercent
        {
            get => (double)GetValue(ClosedPercentProperty);
            set => SetValue(ClosedPercentProperty, value);
        }

        public Point Corner
        {
            get => (Point)GetValue(CornerProperty);
            set => SetValue(CornerProperty, value);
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

        public PathGeometry Icon
        {
            get => (PathGeometry)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public Point IconCenter
        {
            get => (Point)GetValue(IconCenterProperty);
            set => SetValue(IconCenterProperty, value);
        }

        public string Label
        {
            get => (string)GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }

        public int NumberOfBlades
        {
            get => (int)GetValue(NumberOfBladesProperty);
            set => SetValue(NumberOfBladesProperty, value);
        }

        public double ParentWidth
        {
            get => (double)GetValue(ParentWidthProperty);
            set => SetValue(ParentWidthProperty, value);
        }

        public double Scale
        {
            get => (double)GetValue(ScaleProperty);
            // Only OnParentWidthChanged writes Scale.
            private set => SetValue(ScaleProperty, value);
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
        /// Places the corner by solving a triangle anchored at (0, -50) with the law of sines: one
        /// side is baseLine, the angle opposite it is internalAngle, and the corner lies along
        /// direction closureAngle. At 0 percent closureSide is 0 and otherAngle is 180 -
        /// internalAngle, so the side equals baseLine's length and Corner lands exactly on ArcEnd.
        /// </summary>
        private void CalculateCorner()
        {
            // Moves linearly from openAngle at 0 percent to 90 at 100 percent; with openAngle 27
            // and 40 percent this is 27 + 63 × 0.4 = 52.2 degrees.
            var closureAngle = openAngle + (ClosedAngle - openAngle) * (ClosedPercent / 100.0);
            // Holds an angle in degrees: how far the corner direction has turned past openAngle,
            // which is 25.2 in the example above.
            var closureSide = closureAngle - openAngle;
            // Third angle of the triangle, so that the three angles sum to 180; with internalAngle
            // 45 this is 180 − 45 − 25.2 = 109.8. The next line uses its sine over the sine of
            // internalAngle to scale baseLine's length.
            var otherAngle = 180 - internalAngle - closureSide;

            //Calculate the 2nd side of triangle
            var closureSide2 = (baseLine - new Point()).Length * Math.Sin(otherAngle / 180 * Math.PI) / Math.Sin(internalAngle / 180 * Math.PI);

            //Corner
            Corner = new Point(Math.Cos(closureAngle / 180 * Math.PI) * closureSide2, Math.Sin(closureAngle / 180 * Math.PI) * closureSide2 - 50);
            // Sums three points and divides by four, which is the mean of those points and the
            // origin, so the icon is pulled toward (0, 0). baseLine is lifted by 50 and Corner by
            // a further 50 before summing.
            IconCenter = new Point((centerOfArc.X + baseLine.X + Corner.X) / 4, (centerOfArc.Y + (baseLine.Y - 50) + Corner.Y - 50) / 4);

            // Hides the icon below 30 percent and shows it fully from 40 percent, fading it
            // linearly in between: 35 percent gives (35 − 30) / 10 = 0.5. IconPath is the named
            // element from the XAML.
            IconPath.Opacity = ClosedPercent < 30 ? 0 : ClosedPercent >= 40 ? 1 : (ClosedPercent - 30) / 10;
        }

        private static void OnClosedPercentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ApertureBlade)d).CalculateCorner();
        }

        private static void OnIconChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// CalculateArcEnd must come first, because CalculateCorner reads the internalAngle,
        /// baseLine and openAngle values that it writes.
        /// </summary>
        private static void OnNumberOfBladesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ApertureBlade)d).CalculateArcEnd();
            ((ApertureBlade)d).CalculateCorner();
        }

        /// <summary>
        /// Scales against a 100-unit reference, so a ParentWidth of 250 gives a Scale of 2.5.
        /// </summary>
        private static void OnParentWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ApertureBlade)d).Scale = (double)e.NewValue / 100.0;
        }

        private void CalculateArcEnd()
        {
            // Writing NumberOfBlades here re-enters OnNumberOfBladesChanged, which computes
            // everything once for 6 blades before this call goes on, also with 6.
            if (NumberOfBlades < 6)
                NumberOfBlades = 6;

            //Calculate angles
            internalAngle = 360.0 / NumberOfBlades;
            // For 10 or fewer blades the angle is narrowed by 11 − N degrees, so 6 blades give 60
            // − 5 = 55; from 11 blades up it equals 360 / N.
            var calcAngle = internalAngle - (NumberOfBlades <= 10 ? 11 - NumberOfBlades : 0);

            // Gives a point on the radius-50 circle at calcAngle, measured from the top toward the
            // right: for 55 degrees xMove ≈ 40.96 and yMove ≈ 28.68, so ArcEnd ≈ (40.96, −28.68).
            var xMove = Math.Sin(calcAngle / 180 * Math.PI) * 50;
            var yMove = Math.Cos(calcAngle / 180 * Math.PI) * 50;
            ArcEnd = new Point(xMove, -yMove);

            // ArcEnd as seen from the circle top (0, −50); in the example this is ≈ (40.96,
            // 21.32).
            baseLine = new Point(xMove, 50 - yMove);
            // Atan is enough here because xMove stays positive for angles between 0 and 180; the
            // example gives atan(21.32 / 40.96) ≈ 27.5 degrees.
            openAngle = Math.Atan((50 - yMove) / xMove) / Math.PI * 180;
            // Dividing by 360 instead of 180 halves calcAngle, so the arc center lies on the same
            // circle midway to ArcEnd: 27.5 degrees gives ≈ (23.09, −44.35).
            centerOfArc = new Point(Math.Sin(calcAngle / 360 * Math.PI) * 50, -Math.Cos(calcAngle / 360 * Math.PI) * 50);
        }

    }
}
