/*
 * Join row linking a User to a Report by their ids.
 */
namespace RaporViewer.Api.Models;

public class ReportPermission
{
    public int Id { get; set; }

    public int ReportId { get; set; }
    public Report? Report { get; set; }

    public int UserId { get; set; }
    public User? User { get; set; }
}
