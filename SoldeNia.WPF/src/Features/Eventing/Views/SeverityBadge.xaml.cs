/*
 * A badge control whose code-behind declares two integer dependency properties: Severity,
 * defaulting to 0, and Size, defaulting to 22.
 */
using System.Windows;
using System.Windows.Controls;

namespace SoldeNia.WPF.Features.Eventing.Views;

public partial class SeverityBadge : UserControl
{
    /// <summary>
    /// Registered with no coercion or validation, so any int, including a negative one, is stored
    /// as given.
    /// </summary>
    public static readonly DependencyProperty SeverityProperty =
        DependencyProperty.Register(nameof(Severity), typeof(int), typeof(SeverityBadge), new PropertyMetadata(0));

    /// <summary>
    /// Default of 22 applies until a host sets Size.
    /// </summary>
    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(int), typeof(SeverityBadge), new PropertyMetadata(22));

    public int Severity { get => (int)GetValue(SeverityProperty); set => SetValue(SeverityProperty, value); }
    public int Size { get => (int)GetValue(SizeProperty); set => SetValue(SizeProperty, value); }

    public SeverityBadge()
    {
        InitializeComponent();
    }
}
