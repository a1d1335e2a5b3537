/*
 * Immutable record pairing a column name and label with an AggregateType.
 */
using RaporViewer.Api.Models;

namespace RaporViewer.Api.Dtos;

public record ReportSummaryMetricDto(
    string ColumnName,
    string Label,
    AggregateType AggregateType);
