using System.Windows;

namespace SoldeNia.WPF.Shared.Abstractions;

public static class UIHelpers
{
    /// <summary>
    /// Searches for an element of a certain type in the visual tree.
    /// </summary>
    /// <typeparam name="T">The type of element to find.</typeparam>
    /// <param name="start">The visual element from which to start the search.</param>
    /// <returns>The first ancestor of the specified type, or null if no such element exists.</returns>
    public static T? FindAncestor<T>(this DependencyObject? start) where T : DependencyObject
    {
        while (start != null)
        {
            if (start is T typed)
            {
                return typed;
            }

            start = System.Windows.Media.VisualTreeHelper.GetParent(start);
        }

        return null;
    }

    /// <summary>
    /// Checks if the given element is the original source of the event.
    /// </summary>
    /// <param name="originalSource">The original source of the event.</param>
    /// <param name="element">The element to check.</param>
    /// <returns>True if the element is the original source, false otherwise.</returns>
    public static bool IsFromElement(DependencyObject? originalSource, DependencyObject element)
    {
        while (originalSource != null)
        {
            if (originalSource == element)
            {
                return true;
            }

            originalSource = System.Windows.Media.VisualTreeHelper.GetParent(originalSource);
        }

        return false;
    }

    /// <summary>
    /// Is something like a textbox focused by the user?
    /// </summary>
    /// <returns>True if a text box is focused (the user is typing)</returns>
    public static bool IsTextInputFocused()
    {
        System.Windows.IInputElement? focusedElement = System.Windows.Input.Keyboard.FocusedElement;
        if (focusedElement == null)
        {
            return false;
        }

        DependencyObject? current = focusedElement as DependencyObject;
        while (current != null)
        {
            bool isTextInput = current is System.Windows.Controls.TextBox ||
                               current is System.Windows.Controls.PasswordBox ||
                               current is System.Windows.Controls.RichTextBox;

            if (isTextInput)
            {
                return true;
            }

            current = System.Windows.Media.VisualTreeHelper.GetParent(current);
        }

        return false;
    }
}
