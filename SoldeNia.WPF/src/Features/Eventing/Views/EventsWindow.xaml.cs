/*
 * Window whose code-behind only loads its markup through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace SoldeNia.WPF.Features.Eventing.Views
{
    public partial class EventsWindow : Window
    {
        public EventsWindow()
        {
            InitializeComponent();
        }
    }
}
