using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using RaporViewer.Api.Dtos;
using RaporViewer.Api.Models;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RaporViewer.Api.Tests;

/// <summary>
/// Starts the program with its meta database and settings file in a temporary folder and its
/// LogoConnection at the ERP stand-in that stubs/start.sh runs.
/// </summary>
public class ApiFactory : WebApplicationFactory<Program>
{
    public const string ErpAdminUser = "erpadmin";
    public const string ErpAdminPassword = "ErpAdmin.2026";
    /// <summary>
    /// Host and port are joined with a comma, the SqlClient form; the port comes from ERP_TDS_PORT
    /// when it is set, else 14330.
    /// </summary>
    public static readonly string ErpServer = "127.0.0.1," + (Environment.GetEnvironmentVariable("ERP_TDS_PORT") ?? "14330");
    public static readonly string ErpConnection =
        $"Server={ErpServer};Database=ERP;User ID={ErpAdminUser};Password={ErpAdminPassword};Encrypt=False;TrustServerCertificate=True";

    /// <summary>
    /// The folder is created when the factory is constructed, so each factory gets its own meta
    /// database and settings file.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("raporviewer-test-").FullName;

    /// <summary>
    /// ConfigureWebHost applies these entries after the two fixed settings, so a test must change
    /// them before the host is built by the first client or server call.
    /// </summary>
    public Dictionary<string, string> Settings { get; } = new() { ["ConnectionStrings:LogoConnection"] = ErpConnection };

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:DefaultConnection", $"Data Source={Path.Combine(Folder, "meta.db")}");
        builder.UseSetting("SetupSettingsPath", Path.Combine(Folder, "setup.json"));
        foreach (var (key, value) in Settings) builder.UseSetting(key, value);
    }

    /// <summary>
    /// Each call gives a new client. A failed login throws from EnsureSuccessStatusCode; otherwise
    /// the token from the response is sent as a Bearer header on every later request of that
    /// client.
    /// </summary>
    public async Task<HttpClient> LoginAsync(string username = "admin", string password = "Admin.123")
    {
        var client = CreateClient();
        var response = await client.PostAsJsonAsync("api/auth/login", new LoginRequest(username, password));
        response.EnsureSuccessStatusCode();
        var login = await response.Content.ReadFromJsonAsync<LoginResponse>();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login!.Token);
        return client;
    }

    /// <summary>
    /// The user name is "u" plus the first 8 hex digits of a new Guid, so repeated calls get
    /// distinct names in practice; the user gets the Manager role and is then logged in with the
    /// same password.
    /// </summary>
    public async Task<(int Id, HttpClient Client)> CreateUserAsync(HttpClient admin, string password = "Kullanici.1")
    {
        var username = "u" + Guid.NewGuid().ToString("N")[..8];
        var response = await admin.PostAsJsonAsync("api/admin/users", new CreateUserRequest(username, password, "Test Kullanici", UserRole.Manager));
        var user = await response.Content.ReadFromJsonAsync<UserDto>();
        return (user!.Id, await LoginAsync(username, password));
    }

    /// <summary>
    /// Throws on a non-success status; otherwise the new report's Id is read from the returned
    /// admin detail.
    /// </summary>
    public static async Task<int> CreateReportAsync(HttpClient admin, SaveReportRequest request)
    {
        var response = await admin.PostAsJsonAsync("api/admin/reports", request);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<ReportAdminDetailDto>())!.Id;
    }

    /// <summary>A report over the sample view of account movements.</summary>
    public static SaveReportRequest CariReport(string name, params int[] allowedUserIds) => new(
        name, "Cari hareketler", 1, "Ornek", "dbo", "RV_001_CARI_HAREKET", "Finans", "table", true,
        [
            new("HesapKodu", "Hesap Kodu", "nvarchar", true, true, FilterType.Text, 0),
            new("HesapAdi", "Hesap Adi", "nvarchar", true, true, FilterType.Select, 1),
            new("Tarih", "Tarih", "datetime", true, true, FilterType.DateRange, 2),
            new("Borc", "Borc", "decimal", true, true, FilterType.NumberRange, 3),
            new("Alacak", "Alacak", "decimal", true, false, FilterType.NumberRange, 4),
            new("Onayli", "Onayli", "bit", true, true, FilterType.Boolean, 5)
        ],
        [new("Borc", "Toplam Borc", AggregateType.Sum, 0)],
        [.. allowedUserIds]);

    /// <summary>A report over the sample procedure, its columns keyed by position.</summary>
    public static SaveReportRequest StokReport(string name) => new(
        name, null, 1, "Ornek", "dbo", "RV_001_STOK_LISTESI", "Stok", "box", true,
        [
            new("col_0", "Stok Kodu", "nvarchar", true, true, FilterType.Text, 0),
            new("col_1", "Stok Adi", "nvarchar", true, true, FilterType.Text, 1),
            new("col_2", "Son Giris", "date", true, true, FilterType.DateRange, 2),
            new("col_3", "Miktar", "decimal", true, true, FilterType.NumberRange, 3)
        ],
        [], [], IsStoredProcedure: true);

    /// <summary>
    /// The host is disposed first. SQLite's pools are then cleared so that no pooled connection
    /// keeps meta.db open while the folder is deleted. An IOException from the delete is ignored,
    /// which leaves the folder behind.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
