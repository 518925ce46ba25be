/*
 * User control whose code-behind only loads its markup through InitializeComponent.
 */
namespace SoldeNia.WPF.Features.Eventing.Views
{

    public partial class NewEventCategoryControl : System.Windows.Controls.UserControl
    {
        public NewEventCategoryControl()
        {
            InitializeComponent();
        }
    }
}
