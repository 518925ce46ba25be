/*
 * File formats that a report can be exported to.
 */
namespace SoldeNia.WPF.Features.ReportGeneration;

public enum ExportFormats
{
    Xlsx,
    Html,
    Csv
}
