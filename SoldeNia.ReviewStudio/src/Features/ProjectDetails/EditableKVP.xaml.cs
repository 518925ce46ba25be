/*
 * User control showing a key and value pair with placeholder text. It registers Key,
 * PlaceholderText and Value as string dependency properties defaulting to null, alongside CLR
 * properties of the same names that wrap them, and an IsEditingKey flag. A double-click on the key
 * edits it; Enter or losing focus in a text box hands off to SetVisiblities with false, Escape
 * restores the key it had.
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

    public EditableKVP()
    {
        InitializeComponent();
    }

    public string? Value
    {
        get => (string?)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public string? Key
    {
        get => (string?)GetValue(KeyProperty);
        set => SetValue(KeyProperty, value);
    }

    public string? PlaceholderText
    {
        get => (string?)GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }

    [RelayCommand]
    private void EditKey() => SetVisiblities(true);

    /// <summary>
    /// Shows the key's text box while editing and its text otherwise; a key left empty gets back the
    /// one it had when editing began.
    /// </summary>
    private void SetVisiblities(bool isEditing)
    {
        if (isEditing)
            tempKey = Key;
        else if (IsEditingKey && string.IsNullOrWhiteSpace(Key))
            Key = tempKey;

        IsEditingKey = isEditing;
        KeyText.Visibility = isEditing ? Visibility.Collapsed : Visibility.Visible;
        KeyBox.Visibility = isEditing ? Visibility.Visible : Visibility.Collapsed;
        if (isEditing)
            KeyBox.Focus();
    }

    private void KeyBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape)
            Key = tempKey;
        if (e.Key is System.Windows.Input.Key.Escape or System.Windows.Input.Key.Enter)
            SetVisiblities(false);
    }

    /// <summary>
    /// Leaving the text box always passes false, whatever was being edited.
    /// </summary>
    private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        => SetVisiblities(false);
}
