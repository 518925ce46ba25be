namespace SoldeNia.WPF.Features.Eventing.Views
{

    public partial class NewEventControl : System.Windows.Controls.UserControl
    {
        public NewEventControl()
        {
            InitializeComponent();
        }
    }
}
