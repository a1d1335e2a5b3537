/*
 * Setup endpoints: a status check that reports whether the app is configured and its version, a
 * connection test, and setup completion. Each action passes the request to ISetupService and
 * returns 200 with the service's result.
 */
using Microsoft.AspNetCore.Mvc;
using RaporViewer.Api.Dtos;
using RaporViewer.Api.Services;

namespace RaporViewer.Api.Controllers;

[ApiController]
[Route("api/setup")]
public class SetupController(ISetupService setupService) : ControllerBase
{
    [HttpGet("status")]
    public ActionResult<SetupStatusDto> GetStatus()
    {
        return Ok(new SetupStatusDto(setupService.IsConfigured(), AppVersion.Current));
    }

    [HttpPost("test-connection")]
    public async Task<ActionResult<TestLogoConnectionResult>> TestConnection(TestLogoConnectionRequest request, CancellationToken ct)
    {
        var result = await setupService.TestLogoConnectionAsync(request, ct);
        return Ok(result);
    }

    [HttpPost("complete")]
    public async Task<ActionResult<CompleteSetupResult>> Complete(CompleteSetupRequest request, CancellationToken ct)
    {
        var result = await setupService.CompleteSetupAsync(request, ct);
        return Ok(result);
    }
}
