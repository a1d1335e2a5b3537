/*
 * Tests exercise first-run setup on factories whose source connection string has been removed, so
 * the API starts unconfigured. Each test owns and disposes its own factory, because completing
 * setup writes files such as setup.json into the factory's folder. Complete builds the request
 * from ApiFactory's server and admin credentials, and CompleteAsync posts it and reads the result.
 * The tests check the status flag, connection testing, what completion writes and creates, and
 * refreshing permissions after a new view appears.
 */
using System.Net.Http.Json;
using Dapper;
using Microsoft.Data.SqlClient;
using RaporViewer.Api.Dtos;

namespace RaporViewer.Api.Tests;

/// <summary>Setup from an unconfigured start, against the ERP stand-in (J1, J2, J3, J12).</summary>
public class SetupTests
{
    /// <summary>
    /// The key is removed before any client is created from this factory.
    /// </summary>
    private static ApiFactory Unconfigured()
    {
        var factory = new ApiFactory();
        factory.Settings.Remove("ConnectionStrings:LogoConnection");
        return factory;
    }

    /// <summary>
    /// firmaNr and metaDbDirectory default to null and are passed through unchanged.
    /// </summary>
    private static CompleteSetupRequest Complete(int? firmaNr = null, string? metaDbDirectory = null) =>
        new(ApiFactory.ErpServer, "ERP", ApiFactory.ErpAdminUser, ApiFactory.ErpAdminPassword, firmaNr, metaDbDirectory);

    private static async Task<CompleteSetupResult> CompleteAsync(HttpClient client, CompleteSetupRequest request) =>
        (await (await client.PostAsJsonAsync("api/setup/complete", request)).Content.ReadFromJsonAsync<CompleteSetupResult>())!;

    [Fact]
    public async Task J1_Status_ConfiguredOnlyAfterSetup()
    {
        using var factory = Unconfigured();
        var client = factory.CreateClient();
        var before = await client.GetFromJsonAsync<SetupStatusDto>("api/setup/status");
        Assert.False(before!.Configured);
        // A version is reported even before setup.
        Assert.False(string.IsNullOrEmpty(before.Version));

        Assert.True((await CompleteAsync(client, Complete())).Success);
        Assert.True((await client.GetFromJsonAsync<SetupStatusDto>("api/setup/status"))!.Configured);
    }

    [Fact]
    public async Task J2_TestConnection_GoodAndWrongPassword()
    {
        using var factory = Unconfigured();
        var client = factory.CreateClient();
        var good = await client.PostAsJsonAsync("api/setup/test-connection",
            new TestLogoConnectionRequest(ApiFactory.ErpServer, "ERP", ApiFactory.ErpAdminUser, ApiFactory.ErpAdminPassword));
        Assert.Equal(new TestLogoConnectionResult(true, null), await good.Content.ReadFromJsonAsync<TestLogoConnectionResult>());

        var wrong = await (await client.PostAsJsonAsync("api/setup/test-connection",
            new TestLogoConnectionRequest(ApiFactory.ErpServer, "ERP", ApiFactory.ErpAdminUser, "yanlis")))
            .Content.ReadFromJsonAsync<TestLogoConnectionResult>();
        Assert.False(wrong!.Success);
        // The SQL login error text from the server is passed through in ErrorMessage.
        Assert.Contains("Login failed for user 'erpadmin'", wrong.ErrorMessage);
    }

    [Fact]
    public async Task J3_Complete_ReaderLoginSettingsMetaDatabaseAndTemplates()
    {
        using var factory = Unconfigured();
        // The meta database is pointed into the factory's folder, so the test can check that the
        // file was created there.
        var metaDir = Path.Combine(factory.Folder, "meta");
        Assert.True((await CompleteAsync(factory.CreateClient(), Complete(1, metaDir))).Success);

        Assert.True(File.Exists(Path.Combine(metaDir, "raporviewer.db")));
        // Setup writes into setup.json a connection string that uses a separate reader login.
        Assert.Contains("User ID=raporviewer_reader", File.ReadAllText(Path.Combine(factory.Folder, "setup.json")));

        var admin = await factory.LoginAsync();
        var reports = await admin.GetFromJsonAsync<List<ReportAdminListItemDto>>("api/admin/reports");
        // Completing with company 1 also applies the report templates, which yields these three
        // reports.
        Assert.Equal(["Cari Hesap Hareketleri", "Firma Listesi", "Stok Listesi"], reports!.Select(r => r.Name).Order());

        var cari = reports!.Single(r => r.ViewName == "RV_001_CARI_HAREKET");
        var result = await (await admin.PostAsJsonAsync($"api/reports/{cari.Id}/query", new ReportQueryRequest([])))
            .Content.ReadFromJsonAsync<ReportQueryResult>();
        // A query with no filters counts all twelve rows of the view.
        Assert.Equal(12, result!.TotalCount);
    }

    [Fact]
    public async Task J12_RefreshPermissions_MakesNewViewsReadable()
    {
        using var factory = Unconfigured();
        Assert.True((await CompleteAsync(factory.CreateClient(), Complete())).Success);
        // A uniquely named view is created directly in the source database after setup, so
        // permissions granted at setup do not yet cover it.
        var view = "RV_YENI_" + Guid.NewGuid().ToString("N")[..8];
        await using var erp = new SqlConnection(ApiFactory.ErpConnection);
        await erp.ExecuteAsync($"CREATE VIEW [dbo].[{view}] AS SELECT [HesapKodu] FROM [dbo].[RV_001_CARI_HAREKET]");
        try
        {
            var admin = await factory.LoginAsync();
            var report = ApiFactory.CariReport(view) with
            {
                ViewName = view,
                Columns = [new("HesapKodu", "Hesap Kodu", "nvarchar", true, true, Models.FilterType.Text, 0)]
            };
            var id = await ApiFactory.CreateReportAsync(admin, report);
            var count = new AggregateRequest([], [new("*", "count", "adet")]);

            var denied = await admin.PostAsJsonAsync($"api/reports/{id}/aggregate", count);
            // Before the refresh, the aggregate on the new view fails and the body carries SQL
            // error 229.
            Assert.Contains("SQL hatasi (229)", await denied.Content.ReadAsStringAsync());

            var wrong = await admin.PostAsJsonAsync("api/admin/setup/refresh-permissions", new RefreshPermissionsRequest(ApiFactory.ErpAdminUser, "yanlis"));
            // A wrong admin password makes the refresh report failure in the result body.
            Assert.False((await wrong.Content.ReadFromJsonAsync<CompleteSetupResult>())!.Success);
            var refreshed = await admin.PostAsJsonAsync("api/admin/setup/refresh-permissions", new RefreshPermissionsRequest(ApiFactory.ErpAdminUser, ApiFactory.ErpAdminPassword));
            Assert.Equal(new CompleteSetupResult(true, null), await refreshed.Content.ReadFromJsonAsync<CompleteSetupResult>());

            var allowed = await (await admin.PostAsJsonAsync($"api/reports/{id}/aggregate", count)).Content.ReadFromJsonAsync<AggregateResult>();
            // After the refresh, the count over the new view matches the source view's twelve
            // rows.
            Assert.Equal("12", allowed!.Rows.Single()["adet"]!.ToString());
        }
        finally
        {
            // Dropped in finally, so a failed run does not leave the view behind in the source
            // database.
            await erp.ExecuteAsync($"DROP VIEW [dbo].[{view}]");
        }
    }
}
