namespace RaporViewer.Api.Dtos;

public record UpdateStatusDto(
    string CurrentVersion,
    string? LatestVersion,
    bool UpdateAvailable,
    string? ReleaseNotes,
    string? ErrorMessage);

public record ApplyUpdateResult(bool Success, string? ErrorMessage);

/// <summary>
/// latest.json: the newest version, the address of its package, its release notes and the package's SHA-256
/// (hex), which the downloaded package must match before it is installed.
/// </summary>
public record UpdateManifestDto(string Version, string DownloadUrl, string? ReleaseNotes, string? Sha256);
