/*
 * Provides admin create, read, update and delete for report definitions, each of which owns
 * columns, summary metrics and per-user permissions. Create and Update copy the scalar fields from
 * the request and then build every child collection through ApplyChildren, so a save request
 * carries the full desired state rather than a patch. Reads load the children eagerly, and both
 * the list counts and the detail DTO are computed from them in memory. KPI cards are stored as a
 * JSON string on the entity and converted by KpiCardsSerializer in both directions.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using RaporViewer.Api.Data;
using RaporViewer.Api.Dtos;
using RaporViewer.Api.Models;
using RaporViewer.Api.Services;

namespace RaporViewer.Api.Controllers;

[ApiController]
[Authorize(Roles = "Admin")]
[Route("api/admin/reports")]
public class AdminReportsController : ControllerBase
{
    private readonly AppDbContext _db;

    public AdminReportsController(AppDbContext db)
    {
        _db = db;
    }

    [HttpGet]
    public async Task<ActionResult<List<ReportAdminListItemDto>>> GetAll(CancellationToken ct)
    {
        // Columns and Permissions are loaded here only so that each list item can report their
        // counts. The ordering by Category, then SortOrder, is done in the query.
        var reports = await _db.Reports
            .Include(r => r.Columns)
            .Include(r => r.Permissions)
            .OrderBy(r => r.Category)
            .ThenBy(r => r.SortOrder)
            .ToListAsync(ct);

        return Ok(reports.Select(r => new ReportAdminListItemDto(
            r.Id, r.Name, r.Category, r.FirmaNr, r.FirmaName,
            r.ViewSchema, r.ViewName, r.IsActive, r.Columns.Count,
            r.Permissions.Count,
            r.IsStoredProcedure)));
    }

    [HttpGet("{id:int}")]
    public async Task<ActionResult<ReportAdminDetailDto>> GetById(int id, CancellationToken ct)
    {
        // ToDetailDto reads all three child collections, so each one must be included here.
        var report = await _db.Reports
            .Include(r => r.Columns)
            .Include(r => r.SummaryMetrics)
            .Include(r => r.Permissions)
            .FirstOrDefaultAsync(x => x.Id == id, ct);

        if (report is null) return NotFound();
        return Ok(ToDetailDto(report));
    }

    [HttpPost]
    public async Task<ActionResult<ReportAdminDetailDto>> Create(
        SaveReportRequest request, CancellationToken ct)
    {
        var report = new Report
        {
            Name = request.Name,
            Description = request.Description,
            FirmaNr = request.FirmaNr,
            FirmaName = request.FirmaName,
            ViewSchema = request.ViewSchema,
            ViewName = request.ViewName,
            Category = request.Category,
            Icon = request.Icon,
            IsActive = request.IsActive,
            IsStoredProcedure = request.IsStoredProcedure,
            KpiCardsJson = KpiCardsSerializer.Serialize(request.KpiCards)
        };

        ApplyChildren(report, request);
        _db.Reports.Add(report);
        await _db.SaveChangesAsync(ct);

        // Responds with 201 and a Location pointing at GetById. It uses the Id that
        // SaveChangesAsync has just assigned to the inserted report.
        return CreatedAtAction(nameof(GetById), new { id = report.Id }, ToDetailDto(report));
    }

    [HttpPut("{id:int}")]
    public async Task<IActionResult> Update(int id, SaveReportRequest request, CancellationToken ct)
    {
        // The children are loaded so that they are tracked; the RemoveRange calls below can only
        // delete rows that the context knows about.
        var report = await _db.Reports
            .Include(r => r.Columns)
            .Include(r => r.SummaryMetrics)
            .Include(r => r.Permissions)
            .FirstOrDefaultAsync(x => x.Id == id, ct);

        if (report is null) return NotFound();

        report.Name = request.Name;
        report.Description = request.Description;
        report.FirmaNr = request.FirmaNr;
        report.FirmaName = request.FirmaName;
        report.ViewSchema = request.ViewSchema;
        report.ViewName = request.ViewName;
        report.Category = request.Category;
        report.Icon = request.Icon;
        report.IsActive = request.IsActive;
        report.IsStoredProcedure = request.IsStoredProcedure;
        report.KpiCardsJson = KpiCardsSerializer.Serialize(request.KpiCards);

        // Existing children are not matched against incoming rows; they are all discarded.
        // RemoveRange marks the old rows for deletion, and Clear empties the navigation
        // collections so that ApplyChildren starts from empty lists. The deletions and the new
        // rows are committed by the single SaveChangesAsync below.
        _db.ReportColumns.RemoveRange(report.Columns);
        _db.ReportSummaryMetrics.RemoveRange(report.SummaryMetrics);
        _db.ReportPermissions.RemoveRange(report.Permissions);
        report.Columns.Clear();
        report.SummaryMetrics.Clear();
        report.Permissions.Clear();

        ApplyChildren(report, request);
        await _db.SaveChangesAsync(ct);

        return NoContent();
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Delete(int id, CancellationToken ct)
    {
        // A missing id returns 404. Only the report row itself is fetched here; no children are
        // included.
        var report = await _db.Reports.FindAsync([id], ct);
        if (report is null) return NotFound();

        _db.Reports.Remove(report);
        await _db.SaveChangesAsync(ct);
        return NoContent();
    }

    /// <summary>
    /// Appends new child entities built from the request without clearing anything first. Callers
    /// must therefore pass a report whose collections are empty: Create does this with a new
    /// report, and Update does it after calling Clear. SortOrder values are copied exactly as sent.
    /// </summary>
    private static void ApplyChildren(Report report, SaveReportRequest request)
    {
        foreach (var c in request.Columns)
        {
            report.Columns.Add(new ReportColumn
            {
                ColumnName = c.ColumnName,
                DisplayName = c.DisplayName,
                DataType = c.DataType,
                IsVisibleInGrid = c.IsVisibleInGrid,
                IsFilterable = c.IsFilterable,
                FilterType = c.FilterType,
                SortOrder = c.SortOrder
            });
        }

        foreach (var m in request.SummaryMetrics)
        {
            report.SummaryMetrics.Add(new ReportSummaryMetric
            {
                ColumnName = m.ColumnName,
                Label = m.Label,
                AggregateType = m.AggregateType,
                SortOrder = m.SortOrder
            });
        }

        // Distinct removes repeated user ids, so a request with [5, 5, 7] produces two permission
        // rows, for 5 and 7, rather than three.
        foreach (var userId in request.AllowedUserIds.Distinct())
        {
            report.Permissions.Add(new ReportPermission { UserId = userId });
        }
    }

    /// <summary>
    /// Columns are returned sorted by SortOrder, while metrics and user ids keep the order in which
    /// their collections hold them.
    /// </summary>
    private static ReportAdminDetailDto ToDetailDto(Report r)
    {
        var columns = r.Columns
            .OrderBy(c => c.SortOrder)
            .Select(c => new ReportColumnInput(
                c.ColumnName, c.DisplayName, c.DataType,
                c.IsVisibleInGrid, c.IsFilterable, c.FilterType, c.SortOrder))
            .ToList();

        var metrics = r.SummaryMetrics
            .Select(m => new ReportSummaryMetricInput(
                m.ColumnName, m.Label, m.AggregateType, m.SortOrder))
            .ToList();

        var userIds = r.Permissions.Select(p => p.UserId).ToList();

        return new ReportAdminDetailDto(
            r.Id, r.Name, r.Description, r.FirmaNr, r.FirmaName,
            r.ViewSchema, r.ViewName, r.Category, r.Icon, r.IsActive,
            columns, metrics, userIds,
            KpiCardsSerializer.Deserialize(r.KpiCardsJson),
            r.IsStoredProcedure);
    }
}
