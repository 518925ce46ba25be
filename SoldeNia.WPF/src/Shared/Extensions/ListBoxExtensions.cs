/*
 * Lets XAML make a ListBox lose its selection when the user clicks elsewhere in its window.
 * Setting the attached flag to true hooks the list's Loaded event. On load, a preview mouse-down
 * handler is added to the owning window with handledEventsToo, so it also sees clicks that other
 * controls have already handled. Each click's original source is walked up the visual tree, and if
 * it lies outside the list and has no visual children, SelectedItem is set to null. Unloading the
 * list, or setting the flag back to false, removes that window handler.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace SoldeNia.WPF.Shared.Extensions;

public static class ListBoxExtensions
{
    /// <summary>
    /// Defaults to false, and only a change of value reaches OnChanged, so the default itself hooks
    /// nothing.
    /// </summary>
    public static readonly DependencyProperty ClearOnOutsideClickProperty =
        DependencyProperty.RegisterAttached(
            "ClearOnOutsideClick",
            typeof(bool),
            typeof(ListBoxExtensions),
            new PropertyMetadata(false, OnChanged));

    // Removes the window handler that the list's last load added.
    private static readonly DependencyProperty RemoveWindowHandlerProperty =
        DependencyProperty.RegisterAttached("RemoveWindowHandler", typeof(Action), typeof(ListBoxExtensions));

    public static void SetClearOnOutsideClick(DependencyObject element, bool value)
        => element.SetValue(ClearOnOutsideClickProperty, value);

    public static bool GetClearOnOutsideClick(DependencyObject element)
        => (bool)element.GetValue(ClearOnOutsideClickProperty);

    /// <summary>
    /// Elements that are not a ListBox are ignored. Setting the flag to false removes the Loaded
    /// and Unloaded handlers and the window handler, so later loads add no window handler.
    /// </summary>
    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ListBox listBox)
        {
            if ((bool)e.NewValue)
            {
                listBox.Loaded += OnLoaded;
                listBox.Unloaded += OnUnloaded;
            }
            else
            {
                listBox.Loaded -= OnLoaded;
                listBox.Unloaded -= OnUnloaded;
                OnUnloaded(listBox, null!);
            }
        }
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        var listBox = (ListBox)sender;
        // GetWindow returns null when the list is not hosted in a Window, and then no click
        // handler is added.
        var window = Window.GetWindow(listBox);
        if (window != null)
        {
            // Handle tunneling to catch all window clicks, including handled ones
            var handler = (MouseButtonEventHandler)((s, args) => HandleMouseDown(listBox, args));
            window.AddHandler(UIElement.PreviewMouseDownEvent, handler, handledEventsToo: true);
            listBox.SetValue(RemoveWindowHandlerProperty, (Action)(() => window.RemoveHandler(UIElement.PreviewMouseDownEvent, handler)));
        }
    }

    private static void OnUnloaded(object sender, RoutedEventArgs e)
    {
        var listBox = (ListBox)sender;
        (listBox.GetValue(RemoveWindowHandlerProperty) as Action)?.Invoke();
        listBox.ClearValue(RemoveWindowHandlerProperty);
    }

    private static void HandleMouseDown(ListBox listBox, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is DependencyObject element)
        {
            // 1. Check if click hit the ListBox or its descendants
            if (!IsDescendantOf(listBox, element))
            {
                // 2. Only clear when the click hit an element without visual children
                if (!IsVisualLeaf(element))
                {
                    return; // Click was on a Button or other UI control
                }

                // 3. Clear the selection only if the click was not in the ListBox
                if (!IsDescendantOf(listBox, element))
                {
                    listBox.SelectedItem = null;
                }
            }
        }
    }

    /// <summary>
    /// Walks from child up through its visual parents. It returns true on reaching parent,
    /// including when child is parent itself, and false at the root, where GetParent yields null.
    /// </summary>
    private static bool IsDescendantOf(DependencyObject parent, DependencyObject child)
    {
        while (child != null)
        {
            if (child == parent) return true;

            // A text run or other content element is not part of the visual tree, so stop walking
            // up here.
            if (child is ContentElement) return false;

            child = VisualTreeHelper.GetParent(child);
        }
        return false;
    }

    /// <summary>
    /// A null element or a content element such as a text run is not counted as a leaf, so such a
    /// source never clears the selection.
    /// </summary>
    private static bool IsVisualLeaf(DependencyObject element)
    {
        if (element == null || element is ContentElement) return false;
        return VisualTreeHelper.GetChildrenCount(element) == 0;
    }
}
