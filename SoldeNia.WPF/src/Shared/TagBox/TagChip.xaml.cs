/*
 * Declares a user control for a single tag chip with four dependency properties: background and
 * foreground brushes and two strings, Text and Token. Each CLR property only reads and writes its
 * dependency property, so values can come from bindings or styles. The visual tree is loaded from
 * the XAML by InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SoldeNia.WPF.Shared.TagBox;

/// <summary>
///     Interaction logic for TagChip.xaml
/// </summary>
public partial class TagChip : UserControl {
    /// <summary>
    /// These are separate properties from Control.Background and Control.Foreground, which the CLR
    /// wrappers below hide; their defaults are light blue and black.
    /// </summary>
    public static readonly DependencyProperty BackgroundProperty =
        DependencyProperty.Register(
            nameof(Background),
            typeof(Brush),
            typeof(TagChip),
            new PropertyMetadata(Brushes.LightBlue)
        );

    public static readonly DependencyProperty ForegroundProperty =
        DependencyProperty.Register(
            nameof(Foreground),
            typeof(Brush),
            typeof(TagChip),
            new PropertyMetadata(Brushes.Black)
        );

    /// <summary>
    /// Text and Token both default to an empty string.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(TagChip), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty TokenProperty =
        DependencyProperty.Register(
            nameof(Token),
            typeof(string),
            typeof(TagChip),
            new PropertyMetadata(string.Empty)
        );

    public TagChip() { this.InitializeComponent(); }

    public Brush Background {
        get => (Brush) this.GetValue(BackgroundProperty);
        set => this.SetValue(BackgroundProperty, value);
    }

    public Brush Foreground {
        get => (Brush) this.GetValue(ForegroundProperty);
        set => this.SetValue(ForegroundProperty, value);
    }

    public string Text {
        get => (string) this.GetValue(TextProperty);
        set => this.SetValue(TextProperty, value);
    }

    public string Token {
        get => (string) this.GetValue(TokenProperty);
        set => this.SetValue(TokenProperty, value);
    }
}
