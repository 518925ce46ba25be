namespace SoldeNia.WPF.Features.Eventing.Views
{

    public partial class NewEventControl : System.Windows.Controls.UserControl
    {
        public NewEventControl()
        {
            InitializeComponent();
            // Each event starts with no fields ticked (adding one clears the selected data fields).
            IsVisibleChanged += (_, _) => DataFieldsList.UnselectAll();
        }
    }
}
