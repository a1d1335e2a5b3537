/*
 * Provides admin-only read endpoints that surface database schema information through
 * ISchemaService: firms, views, procedures, and the columns of a chosen view or procedure. The
 * suggested-columns endpoints take those same column lists and turn each entry into a
 * ReportColumnInput draft with FilterTypeSuggester. That is the column shape
 * AdminReportsController accepts when a report is saved.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RaporViewer.Api.Dtos;
using RaporViewer.Api.Services;

namespace RaporViewer.Api.Controllers;

[ApiController]
[Authorize(Roles = "Admin")]
[Route("api/admin/schema")]
public class AdminSchemaController : ControllerBase
{
    private readonly ISchemaService _schemaService;

    public AdminSchemaController(ISchemaService schemaService)
    {
        _schemaService = schemaService;
    }

    [HttpGet("firmalar")]
    public async Task<ActionResult<List<FirmaDto>>> GetFirmalar(CancellationToken ct)
    {
        var result = await _schemaService.GetFirmalarAsync(ct);
        return Ok(result);
    }

    [HttpGet("views")]
    public async Task<ActionResult<List<SqlViewDto>>> GetViews([FromQuery] string? search, [FromQuery] int? firmaNr, CancellationToken ct)
    {
        var result = await _schemaService.GetViewsAsync(search, firmaNr, ct);
        return Ok(result);
    }

    [HttpGet("views/{schema}/{viewName}/columns")]
    public async Task<ActionResult<List<SqlColumnDto>>> GetColumns(
        string schema, string viewName, CancellationToken ct)
    {
        var result = await _schemaService.GetColumnsAsync(schema, viewName, ct);
        return Ok(result);
    }

    [HttpGet("views/{schema}/{viewName}/suggested-columns")]
    public async Task<ActionResult<List<ReportColumnInput>>> GetSuggestedColumns(
        string schema, string viewName, CancellationToken ct)
    {
        var columns = await _schemaService.GetColumnsAsync(schema, viewName, ct);
        // The indexed Select passes each column's position to the suggester together with the
        // column itself. For a view with three columns the suggester sees indices 0, 1 and 2, in
        // the order GetColumnsAsync returned them.
        var suggested = columns.Select((c, i) => FilterTypeSuggester.Suggest(c, i)).ToList();
        return Ok(suggested);
    }

    [HttpGet("procedures")]
    public async Task<ActionResult<List<SqlViewDto>>> GetProcedures([FromQuery] string? search,
        CancellationToken ct)
    {
        var result = await _schemaService.GetProceduresAsync(search, ct);
        return Ok(result);
    }

    [HttpGet("procedures/{schema}/{procedureName}/suggested-columns")]
    public async Task<ActionResult<List<ReportColumnInput>>> GetSuggestedProcedureColumns(
        string schema, string procedureName, CancellationToken ct)
    {
        var columns = await _schemaService.GetProcedureColumnsAsync(schema, procedureName, ct);
        // This mirrors the view endpoint, but it reads the procedure's columns and uses the
        // procedure variant of the suggester.
        var suggested = columns.Select((c, i) => FilterTypeSuggester.SuggestForProcedure(c, i)).ToList();
        return Ok(suggested);
    }
}
