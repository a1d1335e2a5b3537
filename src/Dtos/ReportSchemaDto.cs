using RaporViewer.Api.Models;

namespace RaporViewer.Api.Dtos;

/// <summary>Global KPI kartı tanımlarının rapor bazlı referansı</summary>
public record KpiCardRefDto(
    string Kind,            // "sum" | "countDistinct" | "pctSplit" | "count" | "ratio" | "direct"
    string Label,
    string Key,
    // kind="sum" (legacy)
    string? ColumnName,
    AggregateType? AggregateType,
    // kind="pctSplit" (legacy)
    string? GroupColumn,
    string? GroupLabelColumn,
    string? ValueColumn,
    string? ValueAggregate,
    string? Direction,
    // kind="count" (koşullu sayım)
    KpiConditionDto? Condition,
    // kind="ratio" (iki koşullu sayım oranı) + kind="direct" (tek ColumnName'in faktet'teki değerinin doğrudan SUM'u — ör. PT_COST_TRIP)
    string? ResultAggregate,       // "percent" | "raw"
    // kind="direct" için opsiyonel: label'da gösterilecek ayrı kolon (boşsa ColumnName kullanılır)
    string? SumColumn,
    KpiConditionDto? Numerator);   // kind="ratio"'da pay koşulu

/// <summary>
/// Schema a client fetches for one report: its columns, its summary metrics, and the KPI cards that
/// point at global card definitions by Kind and Key.
/// </summary>
public record ReportSchemaDto(
    int Id,
    string Name,
    string? Description,
    List<ReportColumnDto> Columns,
    List<ReportSummaryMetricDto> SummaryMetrics,
    List<KpiCardRefDto> KpiCards);

/// <summary>
/// Value and ValueTo carry a single value or a range. When Values is set, it is applied as an
/// equality filter with IN instead.
/// </summary>
public record FilterValue(
    string ColumnName,
    string? Value,
    string? ValueTo,
    List<string>? Values = null);       // multi-select için; set edilmişse eşitlik filtresi olarak IN uygulanır
public record PivotDataRequest(List<FilterValue> Filters);
/// <summary>
/// Page defaults to 1, so paging is 1-based. PageSize defaults to 50, and a null SortColumn leaves
/// the order unspecified.
/// </summary>
public record ReportQueryRequest(
    List<FilterValue> Filters,
    int Page = 1,
    int PageSize = 50,
    string? SortColumn = null,
    bool SortDesc = false);
