/*
 * Entity for a report read from the SQL object named by ViewSchema (default dbo) and ViewName,
 * treated as a stored procedure when IsStoredProcedure is set. Its columns, summary metrics and
 * user permissions are child collections, initialized empty so items can be added without null
 * checks. KPI cards are kept as raw JSON text.
 */
namespace RaporViewer.Api.Models;

public class Report
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    public string ViewSchema { get; set; } = "dbo";

    public string ViewName { get; set; } = string.Empty;

    public string Category { get; set; } = "Genel";

    public bool IsActive { get; set; } = true;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public int? FirmaNr { get; set; }

    public string? FirmaName { get; set; }

    public bool IsStoredProcedure { get; set; }

    public string? Icon { get; set; }

    public int SortOrder { get; set; }

    public string? KpiCardsJson { get; set; }

    public ICollection<ReportColumn> Columns { get; set; } = new List<ReportColumn>();

    public ICollection<ReportSummaryMetric> SummaryMetrics { get; set; } = new List<ReportSummaryMetric>();

    public ICollection<ReportPermission> Permissions { get; set; } = new List<ReportPermission>();
}
