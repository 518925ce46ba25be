/*
 * A user control for the events log whose code-behind declares the values a host can set. These
 * are visibility and read-only flags, commands for opening filters, opening report options and
 * toggling the project overlay, a ReportsVM for report generation and a toggle-button style. Each
 * property is a thin wrapper over GetValue and SetValue, so bindings, styles and markup can supply
 * it. The one handler unselects every item in EventsListBox when a mouse-button event reaches it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SoldeNia.WPF.Features.ReportGeneration;

namespace SoldeNia.WPF.Features.Eventing.Views
{
    public partial class EventsLog : UserControl
    {
        /// <summary>
        /// Defaults to false. Like every property here, it is registered with no change callback,
        /// so setting it runs no code in this class.
        /// </summary>
        public static readonly DependencyProperty HasDirectoryProperty =
        DependencyProperty.Register(
            nameof(HasDirectory), typeof(bool), typeof(EventsLog), new PropertyMetadata(false));

        /// <summary>
        /// Defaults to false.
        /// </summary>
        public static readonly DependencyProperty IsReadOnlyProperty =
            DependencyProperty.Register(
                nameof(IsReadOnly), typeof(bool), typeof(EventsLog), new PropertyMetadata(false));

        /// <summary>
        /// Defaults to null until a host supplies a command.
        /// </summary>
        public static readonly DependencyProperty OpenFiltersCmdProperty =
            DependencyProperty.Register(
                nameof(OpenFiltersCmd), typeof(System.Windows.Input.ICommand), typeof(EventsLog), new PropertyMetadata(null));

        public static readonly DependencyProperty OpenReportOptionsCmdProperty =
            DependencyProperty.Register(
                nameof(OpenReportOptionsCmd), typeof(System.Windows.Input.ICommand), typeof(EventsLog), new PropertyMetadata(null));

        /// <summary>
        /// Typed as ReportsVM, so SetValue rejects a value of any unrelated type. It reads null
        /// until set.
        /// </summary>
        public static readonly DependencyProperty ReportGenerationDataContextProperty =
            DependencyProperty.Register(
                 nameof(ReportGenerationDataContext), typeof(ReportsVM), typeof(EventsLog), new PropertyMetadata(null));

        /// <summary>
        /// Defaults to true, unlike the false defaults of HasDirectory, IsReadOnly and
        /// ShowOverlayToggle.
        /// </summary>
        public static readonly DependencyProperty ShowCollapseButtonProperty =
            DependencyProperty.Register(
                nameof(ShowCollapseButton), typeof(bool), typeof(EventsLog), new PropertyMetadata(true));

        public static readonly DependencyProperty ShowOverlayToggleProperty =
            DependencyProperty.Register(
                nameof(ShowOverlayToggle), typeof(bool), typeof(EventsLog), new PropertyMetadata(false));

        /// <summary>
        /// Defaults to true.
        /// </summary>
        public static readonly DependencyProperty ShowReportGenerationProperty =
            DependencyProperty.Register(
                nameof(ShowReportGeneration), typeof(bool), typeof(EventsLog), new PropertyMetadata(true));

        /// <summary>
        /// Defaults to true.
        /// </summary>
        public static readonly DependencyProperty ShowTitleProperty =
            DependencyProperty.Register(
                nameof(ShowTitle), typeof(bool), typeof(EventsLog), new PropertyMetadata(true));

        /// <summary>
        /// Registered with empty metadata and no explicit default, so it reads null until set.
        /// </summary>
        public static readonly DependencyProperty ToggleButtonStyleProperty =
            DependencyProperty.Register(
                nameof(ToggleButtonStyle), typeof(Style), typeof(EventsLog), new PropertyMetadata());

        public static readonly DependencyProperty ToggleProjectOverlayCommandProperty =
            DependencyProperty.Register(
                nameof(ToggleProjectOverlayCommand), typeof(System.Windows.Input.ICommand), typeof(EventsLog), new PropertyMetadata(null));

        /// <summary>
        /// These wrappers only forward to GetValue and SetValue, because bindings and XAML set the
        /// dependency property directly and skip any extra logic placed in a wrapper.
        /// </summary>
        public bool HasDirectory
        {
            get => (bool)GetValue(HasDirectoryProperty);
            set => SetValue(HasDirectoryProperty, value);
        }

        public bool IsReadOnly
        {
            get => (bool)GetValue(IsReadOnlyProperty);
            set => SetValue(IsReadOnlyProperty, value);
        }

        public System.Windows.Input.ICommand OpenFiltersCmd
        {
            get => (System.Windows.Input.ICommand)GetValue(OpenFiltersCmdProperty);
            set => SetValue(OpenFiltersCmdProperty, value);
        }

        public System.Windows.Input.ICommand OpenReportOptionsCmd
        {
            get => (System.Windows.Input.ICommand)GetValue(OpenReportOptionsCmdProperty);
            set => SetValue(OpenReportOptionsCmdProperty, value);
        }

        public ReportsVM ReportGenerationDataContext
        {
            // The cast also handles the null default, since a null reference casts to ReportsVM
            // without error.
            get => (ReportsVM)GetValue(ReportGenerationDataContextProperty);
            set => SetValue(ReportGenerationDataContextProperty, value);
        }

        public bool ShowCollapseButton
        {
            get => (bool)GetValue(ShowCollapseButtonProperty);
            set => SetValue(ShowCollapseButtonProperty, value);
        }

        public bool ShowOverlayToggle
        {
            get => (bool)GetValue(ShowOverlayToggleProperty);
            set => SetValue(ShowOverlayToggleProperty, value);
        }

        public bool ShowReportGeneration
        {
            get => (bool)GetValue(ShowReportGenerationProperty);
            set => SetValue(ShowReportGenerationProperty, value);
        }

        public bool ShowTitle
        {
            get => (bool)GetValue(ShowTitleProperty);
            set => SetValue(ShowTitleProperty, value);
        }

        public Style ToggleButtonStyle
        {
            get => (Style)GetValue(ToggleButtonStyleProperty);
            set => SetValue(ToggleButtonStyleProperty, value);
        }

        public System.Windows.Input.ICommand ToggleProjectOverlayCommand
        {
            get => (System.Windows.Input.ICommand)GetValue(ToggleProjectOverlayCommandProperty);
            set => SetValue(ToggleProjectOverlayCommandProperty, value);
        }

        public EventsLog()
        {
            // Loads the markup and assigns named elements such as EventsListBox, which the handler
            // below relies on.
            InitializeComponent();
        }

        /// <summary>
        /// Clears the list's selection for whatever mouse-button event it is attached to. The event
        /// is not marked handled, so it keeps routing.
        /// </summary>
        private void UserControl_ClearSelectedItem(object sender, MouseButtonEventArgs e)
        {
            EventsListBox.UnselectAll();
        }
    }
}
