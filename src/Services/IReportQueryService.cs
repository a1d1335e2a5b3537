/*
 * Contract behind ReportsController. Each report call takes the report id, the caller's user id
 * and the admin flag, so the implementation can apply access per user. The controller turns null
 * results into 404.
 */
using RaporViewer.Api.Dtos;

namespace RaporViewer.Api.Services;

public interface IReportQueryService
{
    Task<List<ReportMenuItemDto>> GetMenuForUserAsync(int userId, bool isAdmin, CancellationToken ct = default);
    Task<ReportSchemaDto?> GetSchemaAsync(int reportId, int userId, bool isAdmin, CancellationToken ct = default);
    Task<ReportQueryResult?> QueryAsync(int reportId, int userId, bool isAdmin, ReportQueryRequest request, CancellationToken ct = default);
    /// <summary>
    /// Unlike QueryAsync, takes only optional filters and returns the full result set, which pivot
    /// data and Excel export use.
    /// </summary>
    Task<ReportFullDataResult?> QueryAllAsync(int reportId, int userId, bool isAdmin, List<FilterValue>? filters, CancellationToken ct = default);
    Task<List<string>?> GetDistinctColumnValuesAsync(int reportId, int userId, bool isAdmin, string columnName, CancellationToken ct = default);

    Task<AggregateResult?> AggregateAsync(int reportId, int userId, bool isAdmin, AggregateRequest request, CancellationToken ct = default);

    Task<List<AccountBalanceDto>?> GetAccountBalancesAsync(int reportId, int userId, bool isAdmin, AccountBalanceRequest request, CancellationToken ct = default);

    Task<PivotStateDto?> GetPivotStateAsync(int reportId, int userId, bool isAdmin, CancellationToken ct = default);
    Task<bool> SavePivotStateAsync(int reportId, int userId, bool isAdmin, string configJson, CancellationToken ct = default);
}
