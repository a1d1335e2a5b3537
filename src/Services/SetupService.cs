using System.Data;
using System.Text;
using System.Text.Json;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using RaporViewer.Api.Data;
using RaporViewer.Api.Dtos;

namespace RaporViewer.Api.Services;

/// <summary>
/// Ilk kurulum: ERP veritabanina sysadmin ile baglanip programin kendi okuma kullanicisini
/// olusturur, okuma yetkilerini verir, ayar dosyasini yazar, meta veritabanini ve sablon
/// raporlari hazirlar.
/// </summary>
public class SetupService : ISetupService
{
    private const string ReaderLogin = "raporviewer_reader";

    private readonly IConfiguration _config;
    private readonly IWebHostEnvironment _env;
    private readonly IReportTemplateService _templateService;

    public SetupService(IConfiguration config, IWebHostEnvironment env, IReportTemplateService templateService)
    {
        _config = config;
        _env = env;
        _templateService = templateService;
    }

    /// <summary>
    /// The settings file that setup writes and Program.cs loads over appsettings.json.
    /// </summary>
    public static string SettingsFilePath(IConfiguration config, IWebHostEnvironment env) =>
        Path.Combine(env.ContentRootPath, config["SetupSettingsPath"] ?? "appsettings.setup.json");

    public bool IsConfigured() => !string.IsNullOrWhiteSpace(_config.GetConnectionString("LogoConnection"));

    public async Task<TestLogoConnectionResult> TestLogoConnectionAsync(TestLogoConnectionRequest request, CancellationToken ct = default)
    {
        try
        {
            await using var conn = new SqlConnection(BuildConnectionString(
                request.Server, request.Database, request.SysAdminUsername, request.SysAdminPassword));
            await conn.OpenAsync(ct);
            return new TestLogoConnectionResult(true, null);
        }
        catch (SqlException ex)
        {
            return new TestLogoConnectionResult(false, ex.Message);
        }
    }

    public async Task<CompleteSetupResult> CompleteSetupAsync(CompleteSetupRequest request, CancellationToken ct = default)
    {
        var test = await TestLogoConnectionAsync(new TestLogoConnectionRequest(
            request.Server, request.Database, request.SysAdminUsername, request.SysAdminPassword), ct);
        if (!test.Success) return new CompleteSetupResult(false, test.ErrorMessage);

        var readerPassword = $"Rv{Guid.NewGuid():N}!";
        try
        {
            await using var conn = new SqlConnection(BuildConnectionString(
                request.Server, request.Database, request.SysAdminUsername, request.SysAdminPassword));
            await EnsureReaderLoginAsync(conn, request.Database, readerPassword, ct);
            await GrantReadRightsAsync(conn, ct);
        }
        catch (SqlException ex)
        {
            return new CompleteSetupResult(false, "Okuma kullanicisi hazirlanamadi: " + ex.Message);
        }

        var logoConnection = BuildConnectionString(request.Server, request.Database, ReaderLogin, readerPassword);
        var connectionStrings = new Dictionary<string, string> { ["LogoConnection"] = logoConnection };
        if (!string.IsNullOrWhiteSpace(request.MetaDbDirectory))
        {
            Directory.CreateDirectory(request.MetaDbDirectory);
            connectionStrings["DefaultConnection"] = $"Data Source={Path.Combine(request.MetaDbDirectory, "raporviewer.db")}";
        }

        try
        {
            await File.WriteAllTextAsync(SettingsFilePath(_config, _env),
                JsonSerializer.Serialize(new { ConnectionStrings = connectionStrings }, new JsonSerializerOptions { WriteIndented = true }), ct);
            // Yeni ayarlar bir sonraki istekte hemen gecerli olsun diye dosya izleyicisi beklenmez.
            (_config as IConfigurationRoot)?.Reload();

            var options = new DbContextOptionsBuilder<AppDbContext>()
                .UseSqlite(_config.GetConnectionString("DefaultConnection"))
                .Options;
            await using var db = new AppDbContext(options);
            await db.EnsureCreatedWithFirstAdminAsync(_config, ct);
            await _templateService.ApplyTemplatesAsync(db, logoConnection, request.FirmaNr, ct);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqlException or DbUpdateException)
        {
            return new CompleteSetupResult(false, "Kurulum tamamlanamadi: " + ex.Message);
        }

        return new CompleteSetupResult(true, null);
    }

    public async Task<CompleteSetupResult> RefreshPermissionsAsync(RefreshPermissionsRequest request, CancellationToken ct = default)
    {
        if (!IsConfigured()) return new CompleteSetupResult(false, "LogoConnection yapilandirilmamis.");

        var builder = new SqlConnectionStringBuilder(_config.GetConnectionString("LogoConnection"))
        {
            UserID = request.SysAdminUsername,
            Password = request.SysAdminPassword
        };
        try
        {
            await using var conn = new SqlConnection(builder.ConnectionString);
            await GrantReadRightsAsync(conn, ct);
            return new CompleteSetupResult(true, null);
        }
        catch (SqlException ex)
        {
            return new CompleteSetupResult(false, ex.Message);
        }
    }

    private static string BuildConnectionString(string server, string database, string user, string password) =>
        new SqlConnectionStringBuilder
        {
            DataSource = server,
            InitialCatalog = database,
            UserID = user,
            Password = password,
            Encrypt = false,
            TrustServerCertificate = true
        }.ConnectionString;

    /// <summary>
    /// Creates the reader login with the new password, or sets that password when the login is
    /// already there, and makes it a user of the database.
    /// </summary>
    private static async Task EnsureReaderLoginAsync(SqlConnection conn, string database, string password, CancellationToken ct)
    {
        var loginExists = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT COUNT(*) FROM sys.server_principals WHERE name = @login", new { login = ReaderLogin }, cancellationToken: ct)) > 0;
        if (loginExists)
            await ExecProcedureAsync(conn, "sp_password", new { @new = password, loginame = ReaderLogin }, ct);
        else
            await ExecProcedureAsync(conn, "sp_addlogin", new { loginame = ReaderLogin, passwd = password, defdb = database }, ct);

        var userExists = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT COUNT(*) FROM sys.database_principals WHERE name = @login", new { login = ReaderLogin }, cancellationToken: ct)) > 0;
        if (!userExists)
            await ExecProcedureAsync(conn, "sp_grantdbaccess", new { loginame = ReaderLogin }, ct);
    }

    private static Task ExecProcedureAsync(SqlConnection conn, string procedure, object parameters, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition(procedure, parameters, commandType: CommandType.StoredProcedure, cancellationToken: ct));

    /// <summary>
    /// Grants the reader login SELECT on every view and on L_CAPIFIRM and EXECUTE on every
    /// procedure, so objects made on the ERP side after setup become readable too.
    /// </summary>
    private static async Task GrantReadRightsAsync(SqlConnection conn, CancellationToken ct)
    {
        const string objectsSql = "SELECT s.name, o.name FROM {0} o JOIN sys.schemas s ON s.schema_id = o.schema_id";
        var views = await conn.QueryAsync<(string Schema, string Name)>(
            new CommandDefinition(string.Format(objectsSql, "sys.views"), cancellationToken: ct));
        var procedures = await conn.QueryAsync<(string Schema, string Name)>(
            new CommandDefinition(string.Format(objectsSql, "sys.procedures"), cancellationToken: ct));

        var sql = new StringBuilder();
        foreach (var (schema, name) in views)
            sql.AppendLine($"GRANT SELECT ON [{ReportQueryService.Sanitize(schema)}].[{ReportQueryService.Sanitize(name)}] TO [{ReaderLogin}];");
        sql.AppendLine($"GRANT SELECT ON dbo.L_CAPIFIRM TO [{ReaderLogin}];");
        foreach (var (schema, name) in procedures)
            sql.AppendLine($"GRANT EXECUTE ON [{ReportQueryService.Sanitize(schema)}].[{ReportQueryService.Sanitize(name)}] TO [{ReaderLogin}];");

        await conn.ExecuteAsync(new CommandDefinition(sql.ToString(), cancellationToken: ct));
    }
}
