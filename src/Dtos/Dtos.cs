/*
 * Positional records carrying SQL view and column listings and FirmaDto data, plus
 * ReportColumnInput, which repeats ReportColumn's settings without its Id or ReportId.
 */
namespace RaporViewer.Api.Dtos;

public record FirmaDto(int Nr, string? Name, string? Title);

public record SqlViewDto(string Schema, string Name);

public record SqlColumnDto(string ColumnName, string DataType, bool IsNullable);

public record ReportColumnInput(
    string ColumnName,
    string DisplayName,
    string DataType,
    bool IsVisibleInGrid,
    bool IsFilterable,
    Models.FilterType FilterType,
    int SortOrder);
