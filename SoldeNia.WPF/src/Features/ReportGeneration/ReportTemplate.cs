/*
 * A named template that stores name-to-flag maps for report rows and columns, copied at
 * construction.
 */
using HandyControl.Tools.Extension;

namespace SoldeNia.WPF.Features.ReportGeneration
{
    public class ReportTemplate
    {
        public Dictionary<string, bool> Columns { get; set; } = [];
        public string Name { get; set; }
        public Dictionary<string, bool> Rows { get; set; } = [];

        public ReportTemplate(string name, Dictionary<string, bool> rows, Dictionary<string, bool> columns)
        {
            Name = name;
            // Entries are added into dictionaries this instance owns, so later changes to the
            // caller's dictionaries do not reach the template.
            Rows.AddRange(rows);
            Columns.AddRange(columns);
        }
    }
}
