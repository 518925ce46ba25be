/*
 * Code-behind for a user control whose only work is loading its XAML content.
 */
using System.Windows.Controls;

namespace SoldeNia.WPF.Features.Eventing.Views
{
    public partial class EventsFiltersControl : UserControl
    {
        public EventsFiltersControl()
        {
            InitializeComponent();
        }
    }
}
