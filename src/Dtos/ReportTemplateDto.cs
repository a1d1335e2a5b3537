/*
 * Immutable records describing a report template, whether its source is a stored procedure, its
 * view schema and optional name pattern, and each column's display, filtering and sort settings.
 */
using RaporViewer.Api.Models;

namespace RaporViewer.Api.Dtos;

public record ReportTemplateColumnDto(
    string ColumnName,
    string DisplayName,
    string DataType,
    bool IsVisibleInGrid,
    bool IsFilterable,
    FilterType FilterType,
    int SortOrder);

public record ReportTemplateDto(
    string Key,
    string Name,
    string Description,
    string Category,
    string Icon,
    bool IsStoredProcedure,
    string ViewSchema,
    string? ViewNamePattern,
    List<ReportTemplateColumnDto> Columns);
