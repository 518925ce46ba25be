using System.Windows.Controls;

namespace SoldeNia.ReviewStudio.Features.Export;

public partial class ReportOptionsControl : UserControl
{
}
