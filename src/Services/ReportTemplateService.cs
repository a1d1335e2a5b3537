/*
 * Reads report definitions from a JSON file in the content root and turns them into Report rows,
 * with their columns, in the application database. GetTemplateInfoAsync only flags which templates
 * already have a report of the same name. ApplyTemplatesAsync skips those templates, resolves each
 * remaining template's view or procedure name, and checks on a separate SQL Server connection that
 * the object exists. It returns one result item per template, or a single error item when no
 * templates load, and saves every queued report in one SaveChangesAsync call at the end.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using RaporViewer.Api.Data;
using RaporViewer.Api.Dtos;
using RaporViewer.Api.Models;

namespace RaporViewer.Api.Services;

public class ReportTemplateService : IReportTemplateService
{
    private readonly IWebHostEnvironment _env;

    public ReportTemplateService(IWebHostEnvironment env)
    {
        _env = env;
    }

    public async Task<List<ReportTemplateDto>> LoadTemplatesAsync(CancellationToken ct = default)
    {
        // The file name is fixed under the content root. A missing file yields an empty list
        // rather than an exception, which ApplyTemplatesAsync reports as its error item.
        var path = Path.Combine(_env.ContentRootPath, "report-templates.json");
        if (!File.Exists(path))
            return new List<ReportTemplateDto>();

        await using var stream = File.OpenRead(path);
        // Property names match regardless of casing, and the enum converter lets enum values be
        // written as their names in the JSON.
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        options.Converters.Add(new JsonStringEnumConverter());
        // A JSON literal null deserializes to null and is replaced by an empty list, so callers
        // never receive null.
        return await JsonSerializer.DeserializeAsync<List<ReportTemplateDto>>(stream, options, ct)
               ?? new List<ReportTemplateDto>();
    }

    public async Task<List<ReportTemplateInfoDto>> GetTemplateInfoAsync(AppDbContext db, CancellationToken ct = default)
    {
        var templates = await LoadTemplatesAsync(ct);
        // Names are compared case-insensitively, so a report named "sales" counts as existing for
        // a template named "Sales".
        var existingNames = (await db.Reports.Select(r => r.Name).ToListAsync(ct)).ToHashSet(StringComparer.OrdinalIgnoreCase);

        return templates.Select(t => new ReportTemplateInfoDto(
            t.Key,
            t.Name,
            t.Category,
            t.Columns.Count,
            existingNames.Contains(t.Name)
        )).ToList();
    }

    public async Task<List<ReportTemplateApplyResultItem>> ApplyTemplatesAsync(
        AppDbContext db, string logoConnectionString, int? firmaNr, CancellationToken ct = default)
    {
        var templates = await LoadTemplatesAsync(ct);
        var results = new List<ReportTemplateApplyResultItem>();

        if (templates.Count == 0)
        {
            results.Add(new ReportTemplateApplyResultItem("-", "-", "Hata", "report-templates.json bulunamadi/bos."));
            return results;
        }

        // The set is also extended as reports are queued, so it catches duplicate names inside the
        // same file.
        var existingNames = (await db.Reports.Select(r => r.Name).ToListAsync(ct)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var pending = new List<ReportTemplateDto>();

        foreach (var t in templates)
        {
            if (existingNames.Contains(t.Name))
            {
                results.Add(new ReportTemplateApplyResultItem(t.Key, t.Name, "AtlandiZatenVar", "Bu isimde bir rapor zaten mevcut."));
            }
            else
            {
                pending.Add(t);
            }
        }

        // Returning here means the second connection is never opened when there is nothing to add.
        if (pending.Count == 0) return results;

        // The connection is disposed in the finally block, so it is released even when a query or
        // the save throws.
        var logoConn = new SqlConnection(logoConnectionString);
        try
        {
            await logoConn.OpenAsync(ct);
            // The cast to int? makes MaxAsync return null on an empty table, so the first report
            // gets 1. With a current maximum of 7, two added reports get 8 and 9 in template
            // order.
            var maxSortOrder = await db.Reports.Select(r => (int?)r.SortOrder).MaxAsync(ct) ?? 0;

            foreach (var t in pending)
            {
                // A template whose name was already added in this run is skipped like an existing report.
                if (existingNames.Contains(t.Name))
                {
                    results.Add(new ReportTemplateApplyResultItem(t.Key, t.Name, "AtlandiZatenVar", "Bu isimde bir rapor zaten mevcut."));
                    continue;
                }

                string viewName;
                if (t.ViewNamePattern.Contains("{FIRMA}"))
                {
                    if (firmaNr == null)
                    {
                        results.Add(new ReportTemplateApplyResultItem(t.Key, t.Name, "AtlandiFirmaGerekli",
                            "Bu sablon icin firma numarasi gerekli."));
                        continue;
                    }
                    // D3 pads to at least three digits: firmaNr 5 gives "005", and 1234 stays
                    // "1234". Replace substitutes every "{FIRMA}" in the pattern, so "V_{FIRMA}_X"
                    // becomes "V_005_X".
                    viewName = t.ViewNamePattern.Replace("{FIRMA}", firmaNr.Value.ToString("D3"));
                }
                else
                {
                    viewName = t.ViewNamePattern;
                }

                // The check uses the template schema with the resolved name, and looks in the
                // catalog that matches the object kind.
                var exists = t.IsStoredProcedure
                    ? await ProcedureExistsAsync(logoConn, t.ViewSchema, viewName, ct)
                    : await ViewExistsAsync(logoConn, t.ViewSchema, viewName, ct);

                if (!exists)
                {
                    var kind = t.IsStoredProcedure ? "prosedur" : "view";
                    results.Add(new ReportTemplateApplyResultItem(t.Key, t.Name, "AtlandiBulunamadi",
                        $"'{t.ViewSchema}.{viewName}' adinda bir {kind} bulunamadi - Logo tarafinda once olusturulmali."));
                    continue;
                }

                // The counter only advances for reports that are actually queued, so skipped
                // templates leave no gaps.
                maxSortOrder++;
                var report = new Report
                {
                    Name = t.Name,
                    Description = t.Description,
                    Category = t.Category,
                    Icon = t.Icon,
                    ViewSchema = t.ViewSchema,
                    ViewName = viewName,
                    IsStoredProcedure = t.IsStoredProcedure,
                    FirmaNr = firmaNr,
                    SortOrder = maxSortOrder,
                    IsActive = true,
                    KpiCardsJson = null
                };

                // Columns are copied one for one, keeping the template's own SortOrder.
                foreach (var c in t.Columns)
                {
                    report.Columns.Add(new ReportColumn
                    {
                        ColumnName = c.ColumnName,
                        DisplayName = c.DisplayName,
                        DataType = c.DataType,
                        IsVisibleInGrid = c.IsVisibleInGrid,
                        IsFilterable = c.IsFilterable,
                        FilterType = c.FilterType,
                        SortOrder = c.SortOrder
                    });
                }

                // The report is only tracked at this point; this method writes nothing to the
                // database until the single save after the loop.
                db.Reports.Add(report);
                // Adding the name here makes the check at the top of the loop skip later templates
                // with the same name.
                existingNames.Add(t.Name);
                results.Add(new ReportTemplateApplyResultItem(t.Key, t.Name, "Eklendi",
                    $"'{t.ViewSchema}.{viewName}' baglandi, {t.Columns.Count} kolon."));
            }

            await db.SaveChangesAsync(ct);
            return results;
        }
        finally
        {
            await logoConn.DisposeAsync();
        }
    }

    private static Task<bool> ViewExistsAsync(SqlConnection conn, string schema, string name, CancellationToken ct)
    {
        const string sql = """
            SELECT CASE WHEN EXISTS (
                SELECT 1
                FROM sys.views v
                JOIN sys.schemas s ON s.schema_id = v.schema_id
                WHERE s.name = @schema AND v.name = @name
            ) THEN 1 ELSE 0 END
            """;
        // The CASE expression returns 1 or 0, which Dapper converts to bool. Schema and name are
        // bound as parameters and compared under the database collation.
        return conn.ExecuteScalarAsync<bool>(new CommandDefinition(sql, new { schema, name }, cancellationToken: ct));
    }

    private static Task<bool> ProcedureExistsAsync(SqlConnection conn, string schema, string name, CancellationToken ct)
    {
        const string sql = """
            SELECT CASE WHEN EXISTS (
                SELECT 1
                FROM sys.procedures p
                JOIN sys.schemas s ON s.schema_id = p.schema_id
                WHERE s.name = @schema AND p.name = @name
            ) THEN 1 ELSE 0 END
            """;
        // Same query shape as ViewExistsAsync, but it searches sys.procedures so that only stored
        // procedures match.
        return conn.ExecuteScalarAsync<bool>(new CommandDefinition(sql, new { schema, name }, cancellationToken: ct));
    }
}
