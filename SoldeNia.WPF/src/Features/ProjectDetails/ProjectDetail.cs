/*
 * Holds a bindable label, placeholder and value; the toolkit source generator implements the
 * partial properties with change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SoldeNia.WPF.Features.ProjectDetails
{
    public partial class ProjectDetail : ObservableObject
    {
        [ObservableProperty]
        public partial string Label { get; set; }
        [ObservableProperty]
        public partial string PlaceholderText { get; set; }
        [ObservableProperty]
        public partial string Value { get; set; }
    }
}
