/*
 * HTTP front end for report viewing, open to authenticated callers: menu, schema, distinct filter
 * values, paged and full queries, aggregates, account balances, saved pivot layouts and Excel
 * export. Each action passes the report id, the caller's user id and the admin flag to
 * IReportQueryService, and a null service result becomes 404. Some actions turn ArgumentException
 * into 400 and SqlException into 500 with the SQL error number and message. Export combines the
 * full-data query with the schema to build an xlsx workbook in memory.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using RaporViewer.Api.Dtos;
using RaporViewer.Api.Models;
using RaporViewer.Api.Services;
using ClosedXML.Excel;

namespace RaporViewer.Api.Controllers;

[ApiController]
[Authorize]
[Route("api/[controller]")]
public class ReportsController(IReportQueryService reportQueryService) : ControllerBase
{
    /// <summary>
    /// Parsed from the NameIdentifier claim, which CreateToken sets to User.Id.
    /// </summary>
    private int CurrentUserId => int.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);
    /// <summary>
    /// True when the token's role claim is Admin. It is sent to the service together with the user
    /// id.
    /// </summary>
    private bool IsAdmin => User.IsInRole(nameof(UserRole.Admin));

    [HttpGet]
    public async Task<ActionResult<List<ReportMenuItemDto>>> GetMenu(CancellationToken ct)
    {
        var menu = await reportQueryService.GetMenuForUserAsync(CurrentUserId, IsAdmin, ct);
        return Ok(menu);
    }

    [HttpGet("{id:int}/schema")]
    public async Task<ActionResult<ReportSchemaDto>> GetSchema(int id, CancellationToken ct)
    {
        var schema = await reportQueryService.GetSchemaAsync(id, CurrentUserId, IsAdmin, ct);
        return schema is null ? NotFound() : Ok(schema);
    }

    [HttpGet("{id:int}/columns/{columnName}/distinct-values")]
    public async Task<ActionResult<List<string>>> GetDistinctValues(int id, string columnName, CancellationToken ct)
    {
        var values = await reportQueryService.GetDistinctColumnValuesAsync(id, CurrentUserId, IsAdmin, columnName, ct);
        return values is null ? NotFound() : Ok(values);
    }

    [HttpPost("{id:int}/account-balances")]
    public async Task<ActionResult<List<AccountBalanceDto>>> GetAccountBalances(int id, AccountBalanceRequest request, CancellationToken ct)
    {
        // Only SQL failures are caught here. They become 500 responses carrying the SqlException
        // number and message.
        try
        {
            var result = await reportQueryService.GetAccountBalancesAsync(id, CurrentUserId, IsAdmin, request, ct);
            return result is null ? NotFound() : Ok(result);
        }
        catch (SqlException exception)
        {
            return StatusCode(500, new { message = $"SQL hatasi ({exception.Number}): {exception.Message}" });
        }
    }

    [HttpPost("{id:int}/aggregate")]
    public async Task<ActionResult<AggregateResult>> Aggregate(int id, AggregateRequest request, CancellationToken ct)
    {
        try
        {
            var result = await reportQueryService.AggregateAsync(id, CurrentUserId, IsAdmin, request, ct);
            return result is null ? NotFound() : Ok(result);
        }
        catch (ArgumentException exception)
        {
            return BadRequest(new { message = exception.Message });
        }
        catch (SqlException exception)
        {
            return StatusCode(500, new { message = $"SQL hatasi ({exception.Number}): {exception.Message}" });
        }
    }

    [HttpGet("{id:int}/pivot-state")]
    public async Task<ActionResult<PivotStateDto>> GetPivotState(int id, CancellationToken ct)
    {
        var state = await reportQueryService.GetPivotStateAsync(id, CurrentUserId, IsAdmin, ct);
        return Ok(state);
    }

    [HttpPut("{id:int}/pivot-state")]
    public async Task<IActionResult> SavePivotState(int id, SavePivotStateRequest request, CancellationToken ct)
    {
        // A false result from the service maps to 404.
        var saved = await reportQueryService.SavePivotStateAsync(id, CurrentUserId, IsAdmin, request.ConfigJson, ct);
        return saved ? NoContent() : NotFound();
    }

    [HttpPost("{id:int}/query")]
    public async Task<ActionResult<ReportQueryResult>> Query(int id, ReportQueryRequest request, CancellationToken ct)
    {
        // Receives the whole request, while pivot-data and export pass only its filters to
        // QueryAllAsync.
        var result = await reportQueryService.QueryAsync(id, CurrentUserId, IsAdmin, request, ct);
        return result is null ? NotFound() : Ok(result);
    }

    [HttpPost("{id:int}/pivot-data")]
    public async Task<ActionResult<ReportFullDataResult>> GetPivotData(int id, PivotDataRequest request, CancellationToken ct)
    {
        var result = await reportQueryService.QueryAllAsync(id, CurrentUserId, IsAdmin, request.Filters, ct);
        return result is null ? NotFound() : Ok(result);
    }

    [HttpPost("{id:int}/export")]
    public async Task<IActionResult> Export(int id, ReportQueryRequest request, CancellationToken ct)
    {
        // Runs the same filtered full-data query as pivot-data. A null result returns 404 before
        // the schema is fetched.
        var result = await reportQueryService.QueryAllAsync(id, CurrentUserId, IsAdmin, request.Filters, ct);
        if (result is null) return NotFound();

        var schema = await reportQueryService.GetSchemaAsync(id, CurrentUserId, IsAdmin, ct);

        // Maps column names to display names for the header row.
        var headerMap = schema!.Columns.ToDictionary(c => c.ColumnName, c => c.DisplayName);

        using var workbook = new XLWorkbook();
        var worksheet = workbook.Worksheets.Add("Rapor");

        for (var index = 0; index < result.Columns.Count; index++)
        {
            // Cells are 1-based, so row 1 holds bold headers and column index 0 goes to column 1.
            // A column missing from the schema falls back to its raw name.
            worksheet.Cell(1, index + 1).Value = headerMap.GetValueOrDefault(result.Columns[index], result.Columns[index]);
            worksheet.Cell(1, index + 1).Style.Font.Bold = true;
        }

        for (var rowIndex = 0; rowIndex < result.Rows.Count; rowIndex++)
        {
            for (var columnIndex = 0; columnIndex < result.Columns.Count; columnIndex++)
            {
                var value = result.Rows[rowIndex][result.Columns[columnIndex]];
                // Data starts at row 2, so Rows[0] lands in row 2. Each value is written as its
                // string form, and null becomes an empty cell.
                worksheet.Cell(rowIndex + 2, columnIndex + 1).Value = value?.ToString() ?? string.Empty;
            }
        }

        worksheet.Columns().AdjustToContents();
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);

        // Returned as a byte array with the xlsx MIME type and named after the report.
        return File(stream.ToArray(), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", $"{schema.Name}.xlsx");
    }
}
