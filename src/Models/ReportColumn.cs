/*
 * Per-report settings for one source column: the name it is read by, its display label and type,
 * grid visibility, filtering options and position in the order.
 */
namespace RaporViewer.Api.Models;

public class ReportColumn
{
    public int Id { get; set; }

    public int ReportId { get; set; }
    public Report? Report { get; set; }

    public string ColumnName { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string DataType { get; set; } = string.Empty;

    public bool IsVisibleInGrid { get; set; } = true;

    public bool IsFilterable { get; set; }

    public FilterType FilterType { get; set; }

    public int SortOrder { get; set; }
}
