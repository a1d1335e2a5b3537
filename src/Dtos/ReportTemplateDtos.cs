/*
 * Records for listing report templates, asking to apply them for an optional FirmaNr, and
 * reporting one status and message per template.
 */
namespace RaporViewer.Api.Dtos;

public record ReportTemplateInfoDto(string Key, string Name, string Category, int ColumnCount, bool AlreadyExists);

public record ApplyReportTemplatesRequest(int? FirmaNr);

public record ReportTemplateApplyResultItem(string Key, string Name, string Status, string Message);
public record ApplyReportTemplatesResult(List<ReportTemplateApplyResultItem> Items);
