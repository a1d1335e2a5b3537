/*
 * Holds a pivot configuration saved by a user for a report as raw JSON text, stamped with a UTC
 * time that defaults to creation.
 */
namespace RaporViewer.Api.Models;

public class PivotViewState
{
    public int Id { get; set; }

    public int UserId { get; set; }
    public User? User { get; set; }

    public int ReportId { get; set; }
    public Report? Report { get; set; }

    public string ConfigJson { get; set; } = string.Empty;

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
