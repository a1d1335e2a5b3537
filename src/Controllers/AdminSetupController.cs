/*
 * Exposes one admin-only POST that forwards a permission-refresh request to ISetupService and
 * returns the resulting CompleteSetupResult unchanged.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RaporViewer.Api.Dtos;
using RaporViewer.Api.Services;

namespace RaporViewer.Api.Controllers;

[ApiController]
[Authorize(Roles = "Admin")]
[Route("api/admin/setup")]
public class AdminSetupController : ControllerBase
{
    private readonly ISetupService _setupService;

    public AdminSetupController(ISetupService setupService)
    {
        _setupService = setupService;
    }

    [HttpPost("refresh-permissions")]
    public async Task<ActionResult<CompleteSetupResult>> RefreshPermissions(
        RefreshPermissionsRequest request, CancellationToken ct)
    {
        // Whatever the service returns is sent back with status 200; this controller maps no
        // result to an error status.
        var result = await _setupService.RefreshPermissionsAsync(request, ct);
        return Ok(result);
    }
}
