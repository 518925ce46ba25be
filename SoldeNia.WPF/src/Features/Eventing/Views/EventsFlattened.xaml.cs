/*
 * Code-behind for a user control that only loads its XAML markup.
 */
using System.Windows.Controls;

namespace SoldeNia.WPF.Features.Eventing.Views
{
    public partial class EventsFlattened : UserControl
    {
        public EventsFlattened() => InitializeComponent();
    }
}
