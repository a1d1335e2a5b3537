/*
 * Defines a labelled, ordered aggregate over a named column of a report, with AggregateType
 * selecting the kind of aggregation.
 */
namespace RaporViewer.Api.Models;

public class ReportSummaryMetric
{
    public int Id { get; set; }

    public int ReportId { get; set; }
    public Report? Report { get; set; }

    public string ColumnName { get; set; } = string.Empty;

    public string Label { get; set; } = string.Empty;

    public AggregateType AggregateType { get; set; }

    public int SortOrder { get; set; }
}
