/*
 * Reads database metadata: firms through GetFirmalarAsync, views filtered by optional search text
 * and firma number, procedures, and the columns of a named view or procedure.
 */
using RaporViewer.Api.Dtos;

namespace RaporViewer.Api.Services;

public interface ISchemaService
{
    Task<List<FirmaDto>> GetFirmalarAsync(CancellationToken ct = default);
    Task<List<SqlViewDto>> GetViewsAsync(string? search, int? firmaNr, CancellationToken ct = default);
    Task<List<SqlColumnDto>> GetColumnsAsync(string schema, string viewName, CancellationToken ct = default);
    Task<List<SqlViewDto>> GetProceduresAsync(string? search, CancellationToken ct = default);
    Task<List<SqlColumnDto>> GetProcedureColumnsAsync(string schema, string procedureName, CancellationToken ct = default);
}
