/*
 * Tests cover applying the built-in report templates to the source database and the self-update
 * flow, driven by a manifest served on a local HTTP port. Each test creates and disposes its own
 * factory, so template results and configuration changes stay contained. ApplyAsync posts an apply
 * request and maps each template key to its status string. The update test follows the flow from
 * reading the manifest, through hash checking and download, to starting the updater script and
 * stopping the host.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using RaporViewer.Api.Dtos;

namespace RaporViewer.Api.Tests;

/// <summary>Report templates against the ERP stand-in, and the update jobs against the update stand-in.</summary>
public class TemplatesAndUpdatesTests
{
    /// <summary>
    /// The manifest that the update tests read; going by the assertions, it advertises version
    /// 1.1.0.
    /// </summary>
    private const string ManifestUrl = "http://127.0.0.1:8765/latest.json";

    private static async Task<Dictionary<string, string>> ApplyAsync(HttpClient admin, int? firmaNr)
    {
        var response = await admin.PostAsJsonAsync("api/admin/report-templates/apply", new ApplyReportTemplatesRequest(firmaNr));
        var result = await response.Content.ReadFromJsonAsync<ApplyReportTemplatesResult>();
        // ToDictionary throws on a duplicate key, so each template key must appear only once in
        // Items.
        return result!.Items.ToDictionary(i => i.Key, i => i.Status);
    }

    [Fact]
    public async Task J10_TemplateList_ShowsAlreadyExistsAfterApply()
    {
        using var factory = new ApiFactory();
        var admin = await factory.LoginAsync();
        var before = await admin.GetFromJsonAsync<List<ReportTemplateInfoDto>>("api/admin/report-templates");
        Assert.Equal(["cari-hareket", "stok-listesi", "firmalar"], before!.Select(t => t.Key));
        Assert.All(before!, t => Assert.False(t.AlreadyExists));
        // The first template, cari-hareket, has seven columns, as many as the view lists.
        Assert.Equal(7, before![0].ColumnCount);

        await ApplyAsync(admin, 1);
        var after = await admin.GetFromJsonAsync<List<ReportTemplateInfoDto>>("api/admin/report-templates");
        Assert.All(after!, t => Assert.True(t.AlreadyExists));
    }

    [Fact]
    public async Task J11_ApplyTemplates_AddsSkipsAndReportsMissingObjects()
    {
        using var factory = new ApiFactory();
        var admin = await factory.LoginAsync();

        // Without a company, the company-specific templates are skipped with AtlandiFirmaGerekli,
        // while firmalar, which needs no company, is added.
        var noCompany = await ApplyAsync(admin, null);
        Assert.Equal("AtlandiFirmaGerekli", noCompany["cari-hareket"]);
        Assert.Equal("Eklendi", noCompany["firmalar"]);

        // Company 2 has no matching objects, which gives AtlandiBulunamadi. firmalar was added by
        // the previous call, so it now reports AtlandiZatenVar.
        var company2 = await ApplyAsync(admin, 2);
        Assert.Equal("AtlandiBulunamadi", company2["cari-hareket"]);
        Assert.Equal("AtlandiBulunamadi", company2["stok-listesi"]);
        Assert.Equal("AtlandiZatenVar", company2["firmalar"]);

        var company1 = await ApplyAsync(admin, 1);
        Assert.Equal("Eklendi", company1["cari-hareket"]);
        Assert.Equal("Eklendi", company1["stok-listesi"]);
        // A repeat apply for company 1 adds nothing, because every template already exists.
        Assert.All((await ApplyAsync(admin, 1)).Values, status => Assert.Equal("AtlandiZatenVar", status));

        var reports = await admin.GetFromJsonAsync<List<ReportAdminListItemDto>>("api/admin/reports");
        var stok = reports!.Single(r => r.Name == "Stok Listesi");
        Assert.Equal(("RV_001_STOK_LISTESI", true, 1), (stok.ViewName, stok.IsStoredProcedure, stok.FirmaNr));

        // Without the source connection string, apply answers 400.
        using var unconfigured = new ApiFactory();
        unconfigured.Settings.Remove("ConnectionStrings:LogoConnection");
        var response = await (await unconfigured.LoginAsync()).PostAsJsonAsync("api/admin/report-templates/apply", new ApplyReportTemplatesRequest(1));
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }

    [Fact]
    public async Task J13_UpdateStatus_ReadsTheManifest()
    {
        using var factory = new ApiFactory();
        // The second factory leaves the manifest URL unset and gets an error message in the status
        // instead of a failed request.
        factory.Settings["UpdateManifestUrl"] = ManifestUrl;
        var status = await (await factory.LoginAsync()).GetFromJsonAsync<UpdateStatusDto>("api/admin/updates/status");
        Assert.True(status!.UpdateAvailable);
        Assert.Equal("1.1.0", status.LatestVersion);
        Assert.Null(status.ErrorMessage);

        using var unconfigured = new ApiFactory();
        var missing = await (await unconfigured.LoginAsync()).GetFromJsonAsync<UpdateStatusDto>("api/admin/updates/status");
        Assert.False(missing!.UpdateAvailable);
        Assert.Equal("UpdateManifestUrl yapilandirilmamis.", missing.ErrorMessage);
    }

    [Fact]
    public async Task J14_ApplyUpdate_DownloadsStartsUpdaterAndStops()
    {
        // POWERSHELL_STUB_LOG names the file where the launched PowerShell records its arguments.
        // It is set in this process's environment, which child processes inherit.
        var log = Path.Combine(Path.GetTempPath(), $"powershell-{Guid.NewGuid():N}.log");
        Environment.SetEnvironmentVariable("POWERSHELL_STUB_LOG", log);
        using var factory = new ApiFactory();
        factory.Settings["UpdateManifestUrl"] = ManifestUrl;
        var admin = await factory.LoginAsync();
        // ApplicationStopping lets the test observe the host shutting itself down after a
        // successful apply.
        var stopping = factory.Services.GetRequiredService<Microsoft.Extensions.Hosting.IHostApplicationLifetime>().ApplicationStopping;
        var updateServer = Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/update-server");

        // A package that does not match the manifest's SHA-256 is not handed to the updater.
        var tampered = Path.Combine(updateServer, $"tampered-{Guid.NewGuid():N}.json");
        // Changing the leading hex digits of the sha256 value makes the manifest's hash disagree
        // with the package.
        File.WriteAllText(tampered, File.ReadAllText(Path.Combine(updateServer, "latest.json")).Replace("\"sha256\": \"5d", "\"sha256\": \"6d"));
        var config = factory.Services.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>();
        // Writing through IConfiguration changes the manifest URL for the host that is already
        // running.
        config["UpdateManifestUrl"] = ManifestUrl.Replace("latest.json", Path.GetFileName(tampered));
        var refused = await (await admin.PostAsync("api/admin/updates/apply", null)).Content.ReadFromJsonAsync<ApplyUpdateResult>();
        // Deleted straight after the request, so a failing assertion below does not leave the file
        // in the served folder.
        File.Delete(tampered);
        Assert.False(refused!.Success);
        Assert.False(stopping.IsCancellationRequested);
        config["UpdateManifestUrl"] = ManifestUrl;

        var result = await (await admin.PostAsync("api/admin/updates/apply", null)).Content.ReadFromJsonAsync<ApplyUpdateResult>();
        Assert.True(result!.Success, result.ErrorMessage);

        // Waits up to ten seconds for shutdown. The continuation swallows the cancellation that
        // ends the wait early.
        await Task.Delay(TimeSpan.FromSeconds(10), stopping).ContinueWith(_ => { });
        Assert.True(stopping.IsCancellationRequested);
        // The log may appear after shutdown begins, so the test polls for up to five seconds, 50
        // times 100 ms.
        for (var i = 0; i < 50 && !File.Exists(log); i++) await Task.Delay(100);
        var args = File.ReadAllLines(log);
        // Each option's value is the argument that follows its name: the updater script, the
        // install folder without a trailing slash, and the downloaded zip, which must match the
        // served package byte for byte.
        Assert.EndsWith("update.ps1", args[Array.IndexOf(args, "-File") + 1]);
        Assert.Equal(AppContext.BaseDirectory.TrimEnd('/'), args[Array.IndexOf(args, "-InstallDir") + 1]);
        var zipPath = args[Array.IndexOf(args, "-ZipPath") + 1];
        Assert.Equal(File.ReadAllBytes(Path.Combine(updateServer, "raporviewer-1.1.0.zip")), File.ReadAllBytes(zipPath));
        File.Delete(zipPath);
        File.Delete(log);
    }
}
