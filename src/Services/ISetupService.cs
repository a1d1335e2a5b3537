/*
 * Setup operations: a synchronous configured check, a connection test, and setup completion or
 * permission refresh, which both return CompleteSetupResult.
 */
using RaporViewer.Api.Dtos;

namespace RaporViewer.Api.Services;

public interface ISetupService
{
    bool IsConfigured();
    Task<TestLogoConnectionResult> TestLogoConnectionAsync(TestLogoConnectionRequest request, CancellationToken ct = default);
    Task<CompleteSetupResult> CompleteSetupAsync(CompleteSetupRequest request, CancellationToken ct = default);
    Task<CompleteSetupResult> RefreshPermissionsAsync(RefreshPermissionsRequest request, CancellationToken ct = default);
}
