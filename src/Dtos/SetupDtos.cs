/*
 * Records for the setup flow: checking status, testing a database connection with sysadmin
 * credentials, completing setup and refreshing permissions. Results pair a success flag with an
 * optional error message.
 */
namespace RaporViewer.Api.Dtos;

public record SetupStatusDto(bool Configured, string? Version);

public record TestLogoConnectionRequest(
    string Server,
    string Database,
    string SysAdminUsername,
    string SysAdminPassword
);

public record TestLogoConnectionResult(
    bool Success,
    string? ErrorMessage
);

/// <summary>
/// FirmaNr and MetaDbDirectory default to null, so callers may omit them.
/// </summary>
public record CompleteSetupRequest(
    string Server,
    string Database,
    string SysAdminUsername,
    string SysAdminPassword,
    int? FirmaNr = null,
    string? MetaDbDirectory = null
);

public record CompleteSetupResult(bool Success, string? ErrorMessage);

public record RefreshPermissionsRequest(string SysAdminUsername, string SysAdminPassword);
