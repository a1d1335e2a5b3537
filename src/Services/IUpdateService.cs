/*
 * Contract for checking for an update and applying one, both asynchronous and cancellable.
 */
using RaporViewer.Api.Dtos;

namespace RaporViewer.Api.Services;

public interface IUpdateService
{
    Task<UpdateStatusDto> CheckForUpdateAsync(CancellationToken ct = default);
    Task<ApplyUpdateResult> ApplyUpdateAsync(CancellationToken ct = default);
}
