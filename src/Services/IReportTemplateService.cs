/*
 * Loads report templates, reports their info, and applies them against the given AppDbContext
 * using logoConnectionString and an optional firmaNr.
 */
using RaporViewer.Api.Data;
using RaporViewer.Api.Dtos;

namespace RaporViewer.Api.Services;

public interface IReportTemplateService
{
    Task<List<ReportTemplateDto>> LoadTemplatesAsync(CancellationToken ct = default);
    Task<List<ReportTemplateInfoDto>> GetTemplateInfoAsync(AppDbContext db, CancellationToken ct = default);
    Task<List<ReportTemplateApplyResultItem>> ApplyTemplatesAsync(AppDbContext db, string logoConnectionString, int? firmaNr, CancellationToken ct = default);
}
