using Microsoft.EntityFrameworkCore;
using RaporViewer.Api.Models;

namespace RaporViewer.Api.Data;

public class AppDbContext(DbContextOptions<AppDbContext> options) : DbContext(options)
{
    public DbSet<User> Users => Set<User>();
    public DbSet<Report> Reports => Set<Report>();
    public DbSet<ReportColumn> ReportColumns => Set<ReportColumn>();
    public DbSet<ReportSummaryMetric> ReportSummaryMetrics => Set<ReportSummaryMetric>();
    public DbSet<ReportPermission> ReportPermissions => Set<ReportPermission>();
    public DbSet<PivotViewState> PivotViewStates => Set<PivotViewState>();

    /// <summary>
    /// Creates the meta database when it is missing and, while it holds no user, adds the first
    /// admin from the FirstAdmin settings so that the first sign-in is possible.
    /// </summary>
    public async Task EnsureCreatedWithFirstAdminAsync(IConfiguration config, CancellationToken ct = default)
    {
        await Database.EnsureCreatedAsync(ct);
        if (await Users.AnyAsync(ct)) return;

        var admin = config.GetSection("FirstAdmin");
        Users.Add(new User
        {
            Username = admin["Username"] ?? "admin",
            PasswordHash = BCrypt.Net.BCrypt.HashPassword(admin["Password"]),
            FullName = admin["FullName"] ?? "Sistem Yoneticisi",
            Role = UserRole.Admin,
            IsActive = true
        });
        await SaveChangesAsync(ct);
    }
}
