/*
 * Offers admins two endpoints over the report-template service: one lists template info and one
 * applies templates for a given firm number. Both pass the controller's shared AppDbContext into
 * the service, and applying also needs a connection string that is read from configuration on each
 * request.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RaporViewer.Api.Data;
using RaporViewer.Api.Dtos;
using RaporViewer.Api.Services;

namespace RaporViewer.Api.Controllers;

[ApiController]
[Authorize(Roles = "Admin")]
[Route("api/admin/report-templates")]
public class AdminReportTemplatesController : ControllerBase
{
    private readonly IReportTemplateService _templateService;
    private readonly AppDbContext _db;

    public AdminReportTemplatesController(IReportTemplateService templateService, AppDbContext db)
    {
        _templateService = templateService;
        _db = db;
    }

    [HttpGet]
    public async Task<ActionResult<List<ReportTemplateInfoDto>>> GetTemplates(CancellationToken ct)
    {
        var result = await _templateService.GetTemplateInfoAsync(_db, ct);
        return Ok(result);
    }

    [HttpPost("apply")]
    public async Task<ActionResult<ApplyReportTemplatesResult>> Apply(
        ApplyReportTemplatesRequest request,
        [FromServices] IConfiguration config,
        CancellationToken ct)
    {
        // IConfiguration is injected into this action only. A missing, empty or whitespace value
        // stops the request here, before the service is called.
        var logoConnStr = config.GetConnectionString("LogoConnection");
        if (string.IsNullOrWhiteSpace(logoConnStr))
        {
            // The failure returns 400 but keeps the usual result shape: a single item with dash
            // placeholders. Clients can therefore read errors and successes the same way.
            return BadRequest(new ApplyReportTemplatesResult(new List<ReportTemplateApplyResultItem>
            {
                new("-", "-", "Hata", "LogoConnection yapilandirilmamis.")
            }));
        }

        var results = await _templateService.ApplyTemplatesAsync(_db, logoConnStr, request.FirmaNr, ct);
        return Ok(new ApplyReportTemplatesResult(results));
    }
}
