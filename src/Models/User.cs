/*
 * Account entity holding the login name, stored password hash, display name and role, which
 * defaults to Manager; new accounts start active. ReportPermissions lists the reports granted
 * through ReportPermission rows.
 */
namespace RaporViewer.Api.Models;

public class User
{
    public int Id { get; set; }

    public string Username { get; set; } = string.Empty;

    public string PasswordHash { get; set; } = string.Empty;

    public string FullName { get; set; } = string.Empty;

    public UserRole Role { get; set; } = UserRole.Manager;

    public bool IsActive { get; set; } = true;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public ICollection<ReportPermission> ReportPermissions { get; set; } = new List<ReportPermission>();
}
