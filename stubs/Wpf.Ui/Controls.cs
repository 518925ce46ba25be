/*
 * Stand-in for the WPF-UI controls: FluentWindow, NavigationView and AutoSuggestBox derive from the
 * WPF controls and behave as them; the navigation view shows the page that its provider gives.
 */
using System.Windows;
using System.Windows.Controls;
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

    /// <summary>Hosts the current page as its content.</summary>
    public class NavigationView : ContentControl, INavigationView
    {
        private INavigationViewPageProvider? pageProvider;

        public void SetPageProviderService(INavigationViewPageProvider pageProvider) => this.pageProvider = pageProvider;

        public bool Navigate(Type pageType)
        {
            if (pageProvider?.GetPage(pageType) is not { } page)
            {
                return false;
            }

            Content = page;
            return true;
        }
    }
}
