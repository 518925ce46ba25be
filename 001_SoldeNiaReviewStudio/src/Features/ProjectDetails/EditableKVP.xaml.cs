/*
 * User control showing a key and value pair with placeholder text. It registers Key,
 * PlaceholderText and Value as string dependency properties defaulting to null, alongside CLR
 * properties of the same names and an IsEditingKey flag. Losing focus in a text box hands off to
 * SetVisiblities with false.
 */
using CommunityToolkit.Mvvm.Input;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SoldeNia.ReviewStudio.Features.ProjectDetails;

/// <summary>
/// Interaction logic for EditableKVP.xaml
/// </summary>
public partial class EditableKVP : UserControl
{
    public static readonly DependencyProperty KeyProperty = DependencyProperty.Register(
        "Key",
        typeof(string), typeof(EditableKVP),
        new PropertyMetadata(default(string)));

    public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(
        "PlaceholderText",
        typeof(string), typeof(EditableKVP),
        new PropertyMetadata(default(string)));

    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        "Value",
        typeof(string), typeof(EditableKVP),
        new PropertyMetadata(default(string)));

    private string? tempKey;

    public bool IsEditingKey { get; set; }

    public string? Value { get; set; }

    public string? Key { get; set; }

    public string? PlaceholderText { get; set; }

    /// <summary>
    /// Leaving the text box always passes false, whatever was being edited.
    /// </summary>
    private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        => SetVisiblities(false);
}
