namespace RaporViewer.Api.Dtos;

public record UpdateStatusDto(
    string CurrentVersion,
    string? LatestVersion,
    bool UpdateAvailable,
    string? ReleaseNotes,
    string? ErrorMessage);

public record ApplyUpdateResult(bool Success, string? ErrorMessage);

/// <summary>
/// latest.json: the newest version, the address of its package and its release notes.
/// </summary>
public record UpdateManifestDto(string Version, string DownloadUrl, string? ReleaseNotes);
