/*
 * Code-behind for a modal prompt with a message and a text box; the OK and Cancel buttons set
 * DialogResult, which ShowDialog returns to the caller.
 */
using System.Windows;
using System.Windows.Controls;

namespace SoldeNia.WPF.Shared.Dialogs;

/// <summary>
/// Interaction logic for InputDialogWindow.xaml
/// </summary>
public partial class InputDialogWindow : Window
{
    public string InputText => InputBox.Text;

    public InputDialogWindow(Style windowStyle)
    {
        // The given style is applied only when it targets Window exactly; a null style, or one for
        // another type, keeps the default look.
        if (windowStyle != null)
        {
            if (windowStyle?.TargetType == typeof(Window))
                Style = windowStyle;
        }
        InitializeComponent();
    }

    public void SetMessage(string title, string message)
    {
        Title = title;
        MessageText.Text = message;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
