/*
 * Compares a JSON release manifest read from the configured UpdateManifestUrl with the running
 * version and, on request, installs a newer package. Installing means downloading it, checking its
 * SHA-256 digest, handing it to update.ps1 in a separate PowerShell process and then stopping the
 * host. CheckForUpdateAsync and ApplyUpdateAsync both go through FetchManifestAsync and IsNewer,
 * so a manifest must carry Version and DownloadUrl, and its version must parse after
 * NormalizeForVersion. Failures come back as result objects with a message rather than as
 * exceptions. The host is stopped only after the script process has started.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using RaporViewer.Api.Dtos;

namespace RaporViewer.Api.Services;

/// <summary>
/// Arka planda guncelleme (self-update) mantigi. Surum bildirimi yapilandirilan URL'den okunur
/// (latest.json), yeni paket gecici bir dizine indirilir, SHA-256 ozeti bildirimdekiyle karsilastirilir
/// ve update.ps1 betigi baslatilir.
/// Ardindan IHostApplicationLifetime.StopApplication() ile uygulama durdurulur.
/// </summary>
public class UpdateService : IUpdateService
{
    /// <summary>
    /// Passed unchanged to update.ps1 as its -ServiceName argument.
    /// </summary>
    private const string ServiceName = "RaporViewerApi";

    private readonly IConfiguration _config;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILogger<UpdateService> _logger;

    public UpdateService(
        IConfiguration config,
        IHttpClientFactory httpClientFactory,
        IHostApplicationLifetime lifetime,
        ILogger<UpdateService> logger)
    {
        _config = config;
        _httpClientFactory = httpClientFactory;
        _lifetime = lifetime;
        _logger = logger;
    }

    private static string CurrentVersion => AppVersion.Current;

    /// <summary>
    /// Never throws for a missing setting or for an unreachable or malformed manifest: each of
    /// these becomes a status with availability false and a message. Only the fetch failure is
    /// logged.
    /// </summary>
    public async Task<UpdateStatusDto> CheckForUpdateAsync(CancellationToken ct = default)
    {
        var current = CurrentVersion;
        var manifestUrl = _config["UpdateManifestUrl"];
        if (string.IsNullOrWhiteSpace(manifestUrl))
        {
            return new UpdateStatusDto(current, null, false, null, "UpdateManifestUrl yapilandirilmamis.");
        }

        try
        {
            var manifest = await FetchManifestAsync(manifestUrl, ct);
            var available = IsNewer(manifest.Version, current);
            return new UpdateStatusDto(current, manifest.Version, available, manifest.ReleaseNotes, null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Guncelleme kontrolu basarisiz.");
            return new UpdateStatusDto(current, null, false, null, "Guncelleme sunucusuna ulasilamadi: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs its checks cheapest first: configuration, manifest, version, then the presence of the
    /// script, and only then the download. An installation without update.ps1 therefore never
    /// fetches a package. Success is returned as soon as the script process starts, and the host
    /// stops about half a second later.
    /// </summary>
    public async Task<ApplyUpdateResult> ApplyUpdateAsync(CancellationToken ct = default)
    {
        var manifestUrl = _config["UpdateManifestUrl"];
        if (string.IsNullOrWhiteSpace(manifestUrl))
        {
            return new ApplyUpdateResult(false, "UpdateManifestUrl yapilandirilmamis.");
        }

        UpdateManifestDto manifest;
        try
        {
            manifest = await FetchManifestAsync(manifestUrl, ct);
        }
        catch (Exception ex)
        {
            return new ApplyUpdateResult(false, "Guncelleme bilgisi alinamadi: " + ex.Message);
        }

        if (!IsNewer(manifest.Version, CurrentVersion))
        {
            return new ApplyUpdateResult(false, "Zaten en guncel surumdesiniz.");
        }

        // The trailing separator is stripped because the directory is passed quoted as
        // -InstallDir; a trailing backslash right before the closing quote would escape that quote
        // in Windows command-line parsing.
        var installDir = AppContext.BaseDirectory.TrimEnd('\\', '/');
        var scriptPath = Path.Combine(installDir, "update.ps1");
        if (!File.Exists(scriptPath))
        {
            return new ApplyUpdateResult(false,
                "update.ps1 bulunamadi - bu kurulum otomatik guncellemeyi desteklemiyor (Setup.exe ile kurulmamis olabilir).");
        }

        string zipPath;
        try
        {
            zipPath = await DownloadPackageAsync(manifest.DownloadUrl, ct);
        }
        catch (Exception ex)
        {
            return new ApplyUpdateResult(false, "Guncelleme paketi indirilemedi: " + ex.Message);
        }

        // Ozeti bildirimdeki SHA-256 ile ayni olmayan (ya da ozeti bildirilmeyen) paket betige verilmez.
        string packageHash;
        await using (var package = File.OpenRead(zipPath))
        {
            // Convert.ToHexString yields uppercase hex, so the comparison below ignores case and
            // accepts a lowercase digest in the manifest.
            packageHash = Convert.ToHexString(await SHA256.HashDataAsync(package, ct));
        }
        if (!string.Equals(packageHash, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            // The stream above is already closed at this point, so no open handle of ours blocks
            // deleting the rejected download.
            File.Delete(zipPath);
            return new ApplyUpdateResult(false, "Guncelleme paketi dogrulanamadi: SHA-256 ozeti surum bildirimindekiyle uyusmuyor.");
        }

        try
        {
            // UseShellExecute=true: betik, servisten bagimsiz ayri bir surec olarak baslatilir.
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -ExecutionPolicy Bypass -File \"{scriptPath}\" -ZipPath \"{zipPath}\" -InstallDir \"{installDir}\" -ServiceName \"{ServiceName}\"",
                UseShellExecute = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            // The started process is neither awaited nor inspected, so success here only means
            // that it launched.
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            return new ApplyUpdateResult(false, "Guncelleme betigi baslatilamadi: " + ex.Message);
        }

        // Yanit tarayiciya gitsin diye biraz bekleyip surecin (Windows servisi olarak) sonlanmasini iste.
        // CancellationToken.None: istek iptali bu uygulama-omurlu isi durdurmasin.
        _ = Task.Run(async () =>
        {
            await Task.Delay(500, CancellationToken.None);
            _lifetime.StopApplication();
        }, CancellationToken.None);

        return new ApplyUpdateResult(true, null);
    }

    /// <summary>
    /// Each call uses a fresh client with a 15-second timeout. It throws when the body deserializes
    /// to null or lacks Version or DownloadUrl. Sha256 is not required here; it is compared only
    /// when applying.
    /// </summary>
    private async Task<UpdateManifestDto> FetchManifestAsync(string manifestUrl, CancellationToken ct)
    {
        var client = _httpClientFactory.CreateClient();
        client.Timeout = TimeSpan.FromSeconds(15);

        var json = await client.GetStringAsync(manifestUrl, ct);
        // Matching ignores case, so keys such as version or downloadUrl fill the DTO's properties.
        var manifest = JsonSerializer.Deserialize<UpdateManifestDto>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        });

        if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version) || string.IsNullOrWhiteSpace(manifest.DownloadUrl))
        {
            throw new InvalidOperationException("Surum bildirimi (latest.json) beklenen alanlari icermiyor.");
        }
        return manifest;
    }

    /// <summary>
    /// Streams the body straight to a uniquely named zip in the temp directory, under a five-minute
    /// timeout, and returns its path for the caller to hash and hand on.
    /// </summary>
    private async Task<string> DownloadPackageAsync(string downloadUrl, CancellationToken ct)
    {
        var client = _httpClientFactory.CreateClient();
        client.Timeout = TimeSpan.FromMinutes(5);

        var zipPath = Path.Combine(Path.GetTempPath(), $"raporviewer_update_{Guid.NewGuid():N}.zip");
        await using var httpStream = await client.GetStreamAsync(downloadUrl, ct);
        // Both streams are disposed when the method returns, so the file is complete and closed
        // before ApplyUpdateAsync opens it for hashing.
        await using var fileStream = File.Create(zipPath);
        await httpStream.CopyToAsync(fileStream, ct);
        return zipPath;
    }

    /// <summary>
    /// Example: remote "v1.0.23-rc.1" normalizes to 1.0.23 and local "1.0.22" parses, so the result
    /// is true. A remote text that does not parse always gives false and blocks the update; a local
    /// one that does not parse gives true, so any parsable remote version is offered.
    /// </summary>
    private static bool IsNewer(string remoteVersion, string localVersion)
    {
        if (!Version.TryParse(NormalizeForVersion(remoteVersion), out var remote)) return false;
        if (!Version.TryParse(NormalizeForVersion(localVersion), out var local)) return true;
        return remote > local;
    }

    /// <summary>
    /// Etiketli surum metni ("1.0.23-alan-dikimi.1") Version.Parse'a uymaz; basindaki v/V atilir
    /// ve metin -/+ etiketi oncesindeki kisma indirgenir.
    /// </summary>
    private static string NormalizeForVersion(string v)
    {
        v = v.Trim().TrimStart('v', 'V');
        var cut = v.IndexOfAny(new[] { '-', '+' });
        // Example: " V2.1.0-rc.2 " trims to "2.1.0-rc.2", the cut falls at index 5, and "2.1.0" is
        // returned. With no tag the cut is -1 and the trimmed text is returned whole.
        return cut >= 0 ? v[..cut] : v;
    }
}
