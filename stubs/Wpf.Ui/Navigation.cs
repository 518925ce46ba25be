/*
 * Stand-in for WPF-UI's navigation: the page provider resolves pages from dependency injection and
 * the navigation service navigates the navigation view that it is given.
 */
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui.Abstractions;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Abstractions
{
    public interface INavigationViewPageProvider
    {
        object? GetPage(Type pageType);
    }
}

namespace Wpf.Ui
{
    public interface INavigationService
    {
        void SetNavigationControl(INavigationView navigation);

        bool Navigate(Type pageType);
    }

    public class NavigationService(INavigationViewPageProvider pageProvider) : INavigationService
    {
        private INavigationView? navigationControl;

        public void SetNavigationControl(INavigationView navigation)
        {
            navigationControl = navigation;
            navigationControl.SetPageProviderService(pageProvider);
        }

        public bool Navigate(Type pageType) =>
            navigationControl?.Navigate(pageType)
            ?? throw new InvalidOperationException("The navigation control is not set.");
    }
}

namespace Wpf.Ui.DependencyInjection
{
    public class DependencyInjectionNavigationViewPageProvider(IServiceProvider serviceProvider)
        : INavigationViewPageProvider
    {
        public object? GetPage(Type pageType) => serviceProvider.GetService(pageType);
    }

    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddNavigationViewPageProvider(this IServiceCollection services) =>
            services.AddSingleton<INavigationViewPageProvider, DependencyInjectionNavigationViewPageProvider>();
    }
}
