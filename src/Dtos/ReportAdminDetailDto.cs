/*
 * Carries a report's full admin-side definition: its source view, columns, summary metrics,
 * allowed users and KPI cards.
 */
namespace RaporViewer.Api.Dtos;

/// <summary>
/// IsStoredProcedure is the only optional parameter and defaults to false, so callers may omit it.
/// </summary>
public record ReportAdminDetailDto(
    int Id, string Name, string? Description, int? FirmaNr, string? FirmaName,
    string ViewSchema, string ViewName, string? Category, string? Icon, bool IsActive,
    List<ReportColumnInput> Columns, List<ReportSummaryMetricInput> SummaryMetrics,
    List<int> AllowedUserIds, List<KpiCardRefDto> KpiCards,
    bool IsStoredProcedure = false);
