/*
 * Immutable record describing one column: names, data type string, grid and filter flags,
 * FilterType, SortOrder.
 */
using RaporViewer.Api.Models;

namespace RaporViewer.Api.Dtos;

public record ReportColumnDto(
    string ColumnName,
    string DisplayName,
    string DataType,
    bool IsVisibleInGrid,
    bool IsFilterable,
    FilterType FilterType,
    int SortOrder);
