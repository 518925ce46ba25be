/*
 * Code-behind for the project page, holding its ProjectVM and an isDisposing flag that starts
 * false.
 */
using System.Windows;
using System.Windows.Controls;
using SoldeNia.WPF.Shared.Projects;
using WpfColor = System.Windows.Media.Color;

namespace SoldeNia.ReviewStudio.Features.Project;

public partial class ProjectPage : UserControl
{
    private readonly ProjectVM projectVM;
    private bool isDisposing = false;
}
