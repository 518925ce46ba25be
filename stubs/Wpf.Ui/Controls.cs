/*
 * Stand-in for the WPF-UI controls: FluentWindow, NavigationView and AutoSuggestBox derive from the
 * WPF controls and behave as them; the navigation view shows the page that its provider gives in a
 * frame, beside its menu items, and a click on an item navigates to the item's page.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Navigation;
using System.Windows.Markup;
using Wpf.Ui.Abstractions;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]

namespace Wpf.Ui.Controls
{
    public class FluentWindow : Window
    {
    }

    /// <summary>A text box that offers suggestions: an editable combo box.</summary>
    public class AutoSuggestBox : ComboBox
    {
        public AutoSuggestBox()
        {
            IsEditable = true;
            IsTextSearchEnabled = false;
        }
    }

    public interface INavigationView
    {
        void SetPageProviderService(INavigationViewPageProvider pageProvider);

        bool Navigate(Type pageType);
    }

    /// <summary>A menu item of the navigation view that leads to a page.</summary>
    public class NavigationViewItem : Button
    {
        public Type? TargetPageType { get; set; }
    }

    /// <summary>Hosts the current page in a frame without navigation chrome, with the menu items beside it.</summary>
    public class NavigationView : ContentControl, INavigationView
    {
        private readonly Frame frame = new() { NavigationUIVisibility = NavigationUIVisibility.Hidden };
        private readonly StackPanel menu = new() { Margin = new Thickness(4) };
        private INavigationViewPageProvider? pageProvider;

        public NavigationView()
        {
            DockPanel.SetDock(menu, Dock.Left);
            Content = new DockPanel { Children = { menu, frame } };
            AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, e) =>
            {
                if (e.OriginalSource is NavigationViewItem { TargetPageType: { } pageType })
                    Navigate(pageType);
            }));
        }

        public IList MenuItems => menu.Children;

        public void SetPageProviderService(INavigationViewPageProvider pageProvider) => this.pageProvider = pageProvider;

        public bool Navigate(Type pageType)
        {
            if (pageProvider?.GetPage(pageType) is not { } page)
            {
                return false;
            }

            frame.Navigate(page);
            return true;
        }
    }
}
