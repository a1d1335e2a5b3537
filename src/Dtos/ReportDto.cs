using RaporViewer.Api.Models;

namespace RaporViewer.Api.Dtos;

/// <summary>
/// Bir summary bandındaki tek bir metriği (kart) temsil eder.
/// </summary>
public record ReportSummaryMetricInput(
    string ColumnName,
    string Label,
    AggregateType AggregateType,
    int SortOrder
);

/// <summary>
/// Request body for saving a report. KpiCards may be null, unlike the other lists, because it is
/// optional with a null default. When IsStoredProcedure is true, ViewSchema and ViewName name a
/// stored procedure instead of a view.
/// </summary>
public record SaveReportRequest(
    string Name,
    string? Description,
    int? FirmaNr,
    string? FirmaName,
    string ViewSchema,
    string ViewName,
    string? Category,
    string? Icon,
    bool IsActive,
    List<ReportColumnInput> Columns,
    List<ReportSummaryMetricInput> SummaryMetrics,
    List<int> AllowedUserIds,
    List<KpiCardRefDto>? KpiCards = null,   // rapora atanan KPI kartları
    bool IsStoredProcedure = false          // true ise ViewSchema.ViewName artık view değil stored procedure'ı işaret eder
);

/// <summary>
/// One row in the admin report list, carrying column and allowed-user counts rather than the full
/// lists.
/// </summary>
public record ReportAdminListItemDto(
    int Id,
    string Name,
    string? Category,
    int? FirmaNr,
    string? FirmaName,
    string ViewSchema,
    string ViewName,
    bool IsActive,
    int ColumnCount,
    int AllowedUserCount,
    bool IsStoredProcedure
);
