/*
 * Gives admins two endpoints over IUpdateService: a GET that checks update status and a POST that
 * applies an update. Each returns the service result with status 200.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RaporViewer.Api.Dtos;
using RaporViewer.Api.Services;

namespace RaporViewer.Api.Controllers;

[ApiController]
[Authorize(Roles = "Admin")]
[Route("api/admin/updates")]
public class AdminUpdatesController : ControllerBase
{
    private readonly IUpdateService _updateService;

    public AdminUpdatesController(IUpdateService updateService)
    {
        _updateService = updateService;
    }

    [HttpGet("status")]
    public async Task<ActionResult<UpdateStatusDto>> GetStatus(CancellationToken ct)
    {
        var result = await _updateService.CheckForUpdateAsync(ct);
        return Ok(result);
    }

    [HttpPost("apply")]
    public async Task<ActionResult<ApplyUpdateResult>> Apply(CancellationToken ct)
    {
        // The controller keeps no state between requests, so nothing here requires GetStatus to be
        // called before Apply.
        var result = await _updateService.ApplyUpdateAsync(ct);
        return Ok(result);
    }
}
