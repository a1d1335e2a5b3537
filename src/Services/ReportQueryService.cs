/*
 * Serves report menus, schemas, paged and full row data, aggregates, distinct filter values,
 * account balances and saved pivot layouts for configured reports. Every report-specific public
 * method first loads the report with its columns, permissions and metrics through
 * LoadAuthorizedReportAsync, and returns null (or false) when the report is missing, inactive or
 * not permitted. Report metadata is read through the EF Core context, while report data is read
 * with Dapper over a new SqlConnection. That SQL is built from bracketed, Sanitize-stripped
 * identifiers and parameterised filter values. Stored-procedure reports are run whole, then
 * filtered, sorted and paged in memory; aggregate and balance calls return null for them.
 */
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using RaporViewer.Api.Data;
using RaporViewer.Api.Dtos;
using RaporViewer.Api.Models;

namespace RaporViewer.Api.Services;

public class ReportQueryService : IReportQueryService
{
    /// <summary>
    /// Holds report definitions, permissions and per-user pivot states; report data itself is never
    /// read through this context.
    /// </summary>
    private readonly AppDbContext _db;
    /// <summary>
    /// Every data query, view or procedure, opens its own connection with this string.
    /// </summary>
    private readonly string _logoConnectionString;

    /// <summary>
    /// Row cap for the full-data export of view-backed reports; stored-procedure exports are not
    /// capped.
    /// </summary>
    private const int FullDataRowLimit = 50000;

    /// <summary>
    /// SQL Server type names that allow numeric bucketing and sum/avg measures; matched
    /// case-insensitively against ReportColumn.DataType.
    /// </summary>
    private static readonly HashSet<string> NumericTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "int", "bigint", "smallint", "tinyint", "float", "real", "decimal", "numeric", "money", "smallmoney"
    };

    /// <summary>
    /// Fails at construction, not at first query, when the named connection string is absent from
    /// configuration.
    /// </summary>
    public ReportQueryService(AppDbContext db, IConfiguration config)
    {
        _db = db;
        _logoConnectionString = config.GetConnectionString("LogoConnection")
            ?? throw new InvalidOperationException("LogoConnection baglanti dizesi bulunamadi.");
    }

    /// <summary>
    /// Lists every active report the user may open, ordered by category, then sort order, then
    /// name.
    /// </summary>
    public async Task<List<ReportMenuItemDto>> GetMenuForUserAsync(int userId, bool isAdmin, CancellationToken ct = default)
    {
        // Permissions must be included because the access check below runs in memory after loading
        // all active reports.
        var allowed = await _db.Reports
            .Where(r => r.IsActive)
            .Include(r => r.Permissions)
            .OrderBy(r => r.Category)
            .ThenBy(r => r.SortOrder)
            .ThenBy(r => r.Name)
            .ToListAsync(ct);

        // Access rule shared with LoadAuthorizedReportAsync: admins see everything, a report with
        // no permission rows is open to all, otherwise the user must be listed.
        return allowed
            .Where(r => isAdmin || r.Permissions.Count == 0 || r.Permissions.Any(p => p.UserId == userId))
            .Select(r => new ReportMenuItemDto(r.Id, r.Name, r.Category, r.Icon, r.SortOrder))
            .ToList();
    }

    /// <summary>
    /// Returns null for both unknown and unauthorised reports, so callers cannot tell the two
    /// apart.
    /// </summary>
    public async Task<ReportSchemaDto?> GetSchemaAsync(int reportId, int userId, bool isAdmin, CancellationToken ct = default)
    {
        var report = await LoadAuthorizedReportAsync(reportId, userId, isAdmin, ct);
        if (report is null) return null;

        return BuildSchemaDto(report);
    }

    /// <summary>
    /// Returns one page of rows plus the total filtered count; the count ignores paging so the
    /// client can compute the page count.
    /// </summary>
    public async Task<ReportQueryResult?> QueryAsync(
        int reportId, int userId, bool isAdmin, ReportQueryRequest request, CancellationToken ct = default)
    {
        var report = await LoadAuthorizedReportAsync(reportId, userId, isAdmin, ct);
        if (report is null) return null;

        // Stored procedures cannot take a WHERE or OFFSET, so they are handled entirely in memory.
        if (report.IsStoredProcedure)
        {
            return await QueryProcedureAsync(report, request, ct);
        }

        // Case-insensitive lookup used to accept only sort and filter column names that the report
        // defines.
        var columnsByName = report.Columns.ToDictionary(c => c.ColumnName, c => c, StringComparer.OrdinalIgnoreCase);

        // Identifiers cannot be sent as parameters, so schema and view names are stripped by
        // Sanitize and wrapped in brackets.
        var fullViewName = $"[{Sanitize(report.ViewSchema)}].[{Sanitize(report.ViewName)}]";

        var (whereSql, parameters) = BuildWhereClause(columnsByName, request.Filters);

        // An unknown or missing sort column falls back to the first column as loaded, not the
        // first by SortOrder; OFFSET/FETCH needs some ORDER BY to be valid.
        var sortColumn = request.SortColumn != null && columnsByName.ContainsKey(request.SortColumn)
            ? Sanitize(request.SortColumn)
            : Sanitize(report.Columns.First().ColumnName);

        var sortDir = request.SortDesc ? "DESC" : "ASC";

        // Page is at least 1 and page size 1 to 500; for page 3 with size 50 the offset is (3 - 1)
        // * 50 = 100.
        var page = Math.Max(1, request.Page);
        var pageSize = Math.Clamp(request.PageSize, 1, 500);
        var offset = (page - 1) * pageSize;

        // Only configured columns are selected, in SortOrder, so the view's other columns never
        // reach the client.
        var selectColumns = string.Join(", ", report.Columns.OrderBy(c => c.SortOrder).Select(c => "[" + Sanitize(c.ColumnName) + "]"));

        var dataSql = $@"
            SELECT {selectColumns}
            FROM {fullViewName}
            {whereSql}
            ORDER BY [{sortColumn}] {sortDir}
            OFFSET @skip ROWS FETCH NEXT @pageSize ROWS ONLY";

        var countSql = $"SELECT COUNT(*) FROM {fullViewName} {whereSql}";

        // Sayim sorgusunda skip/pageSize parametresi bulunmaz; bu yuzden sayim icin
        // filtrelerle dolu ama sayfalama parametresi olmayan AYRI bir nesne kullanilir.
        var countParameters = new DynamicParameters(parameters);
        // Added only after the copy above, so the count query receives the filter values without
        // the paging parameters.
        parameters.Add("skip", offset);
        parameters.Add("pageSize", pageSize);

        await using var conn = new SqlConnection(_logoConnectionString);
        // Dapper returns dynamic rows; with no mapped type each row is read as a name/value map
        // below.
        var rowsRaw = await conn.QueryAsync(
            new CommandDefinition(dataSql, parameters, cancellationToken: ct));

        // Copies each dynamic row into a plain dictionary so the result serialises as
        // column-to-value pairs.
        var rows = rowsRaw
            .Select(r => (IDictionary<string, object>)r)
            .Select(d => new Dictionary<string, object?>(d))
            .ToList();

        // Runs on the same connection after the page query, with the same WHERE text and filter
        // values.
        var total = await conn.ExecuteScalarAsync<int>(
            new CommandDefinition(countSql, countParameters, cancellationToken: ct));

        var columns = report.Columns.OrderBy(c => c.SortOrder).Select(c => c.ColumnName).ToList();

        return new ReportQueryResult(columns, rows, total);
    }

    /// <summary>
    /// Returns every matching row up to FullDataRowLimit, unpaged, for export-style use.
    /// </summary>
    public async Task<ReportFullDataResult?> QueryAllAsync(
        int reportId, int userId, bool isAdmin, List<FilterValue> filters, CancellationToken ct = default)
    {
        var report = await LoadAuthorizedReportAsync(reportId, userId, isAdmin, ct);
        if (report is null) return null;

        if (report.IsStoredProcedure)
        {
            return await QueryAllProcedureAsync(report, filters, ct);
        }

        var columnsByName = report.Columns.ToDictionary(c => c.ColumnName, c => c, StringComparer.OrdinalIgnoreCase);
        var fullViewName = $"[{Sanitize(report.ViewSchema)}].[{Sanitize(report.ViewName)}]";

        var (whereSql, parameters) = BuildWhereClause(columnsByName, filters);

        // Sort order is fixed to the first loaded column so repeated exports return rows in a
        // stable order.
        var sortColumn = Sanitize(report.Columns.First().ColumnName);
        var selectColumns = string.Join(", ", report.Columns.OrderBy(c => c.SortOrder).Select(c => "[" + Sanitize(c.ColumnName) + "]"));

        // TOP caps the result at 50,000 rows; the limit is a constant, so interpolating it adds no
        // client text.
        var dataSql = $@"
            SELECT TOP ({FullDataRowLimit}) {selectColumns}
            FROM {fullViewName}
            {whereSql}
            ORDER BY [{sortColumn}]";

        await using var conn = new SqlConnection(_logoConnectionString);
        // A 60-second command timeout is set here because unpaged reads can run long.
        var rowsRaw = await conn.QueryAsync(
            new CommandDefinition(dataSql, parameters, commandTimeout: 60, cancellationToken: ct));

        var rows = rowsRaw
            .Select(r => (IDictionary<string, object>)r)
            .Select(d => new Dictionary<string, object?>(d))
            .ToList();

        var columns = report.Columns.OrderBy(c => c.SortOrder).Select(c => c.ColumnName).ToList();

        // A result of exactly 50,000 rows is flagged as truncated, because TOP gives no way to
        // tell whether more rows existed.
        return new ReportFullDataResult(columns, rows, Truncated: rows.Count >= FullDataRowLimit);
    }

    /// <summary>
    /// Builds one GROUP BY query from client dimensions and measures and returns rows keyed by the
    /// client's aliases; stored-procedure reports return null.
    /// </summary>
    public async Task<AggregateResult?> AggregateAsync(
        int reportId, int userId, bool isAdmin, AggregateRequest request, CancellationToken ct = default)
    {
        var report = await LoadAuthorizedReportAsync(reportId, userId, isAdmin, ct);
        if (report is null || report.IsStoredProcedure) return null;

        // A query without measures would select only grouping keys, so at least one is required.
        if (request.Measures is null || request.Measures.Count == 0)
            throw new ArgumentException("En az bir olcu (measure) gerekli.");

        var columnsByName = report.Columns.ToDictionary(c => c.ColumnName, c => c, StringComparer.OrdinalIgnoreCase);
        // Client aliases are only echoed back as dictionary keys; SQL uses generated d/m aliases,
        // and this check limits them to 1–64 letters, digits or underscores.
        static string SafeAlias(string a)
        {
            // Alias istemciden gelir; yalnizca harf/rakam/alt cizgi izinli.
            if (a.Length == 0 || a.Length > 64 || !a.All(ch => char.IsLetterOrDigit(ch) || ch == '_'))
                throw new ArgumentException($"Gecersiz alias: {a}");
            return a;
        }

        // Rejects any column name the report does not define, so only configured columns can be
        // grouped, measured or excluded.
        ReportColumn Resolve(string name) =>
            columnsByName.TryGetValue(name, out var found)
                ? found
                : throw new ArgumentException($"Rapor kolonu bulunamadi: {name}");

        // projections holds the SELECT items and groupByCols the matching GROUP BY expressions;
        // keyMap links each client alias to its generated SQL alias for reading rows back.
        var projections = new List<string>();
        var groupByCols = new List<string>();
        var usedAliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var keyMap = new List<(string Orig, string Safe)>();

        // Counter for the generated dimension aliases d0, d1, ...; measures use m0, m1, ... so the
        // two sets never clash.
        var dIndex = 0;

        // Each dimension becomes either a numeric bucket index or the column itself, optionally
        // cut to day, month or year with CONVERT style 120 (yyyy-mm-dd text truncated to 10, 7 or
        // 4 characters).
        foreach (var d in request.Dimensions ?? new List<AggregateDimension>())
        {
            var column = Resolve(d.Column);
            var bracketed = "[" + Sanitize(column.ColumnName) + "]";
            string expr;

            if (d.Edges is { Count: > 0 })
            {
                // Sayisal araliklara kovalama:
                // CASE WHEN x < e1 THEN 0 WHEN x < e2 THEN 1 ... ELSE n END
                if (!NumericTypes.Contains(column.DataType))
                    throw new ArgumentException($"Kovalama icin sayisal kolon gerekli: {d.Column}");
                // Edges are sorted so the first matching WHEN is the lowest bucket; for edges 100
                // and 10, a value 5 gives 0, 50 gives 1 and 150 gives 2.
                var sortedEdges = d.Edges.OrderBy(e => e).ToList();
                // Edge values are written with invariant culture so decimals keep a dot; a NULL
                // cell matches no WHEN and falls to the ELSE bucket.
                var arms = sortedEdges.Select((e, i) => $"WHEN {bracketed} < {e.ToString(CultureInfo.InvariantCulture)} THEN {i}");
                expr = $"CASE {string.Join(" ", arms)} ELSE {sortedEdges.Count} END";
            }
            else
                expr = d.Transform?.ToLowerInvariant() switch
                {
                    null or "" => bracketed,
                    "day" => $"CONVERT(char(10), {bracketed}, 120)",
                    "month" => $"CONVERT(char(7), {bracketed}, 120)",
                    "year" => $"CONVERT(char(4), {bracketed}, 120)",
                    _ => throw new ArgumentException($"Gecersiz transform: {d.Transform}")
                };

            // A blank alias defaults to the column name, which then becomes the key in the
            // returned rows.
            var origAlias = string.IsNullOrWhiteSpace(d.Alias) ? column.ColumnName : SafeAlias(d.Alias!);
            var safe = $"d{dIndex++}";
            usedAliases.Add(origAlias);
            projections.Add($"{expr} AS {safe}");
            // The same expression goes to GROUP BY, since SQL Server cannot group by a SELECT
            // alias.
            groupByCols.Add(expr);
            keyMap.Add((origAlias, safe));
        }

        var mIndex = 0;
        // Measure aliases must be unique against all earlier dimension and measure aliases, since
        // they become keys in the same row dictionary.
        foreach (var m in request.Measures)
        {
            var origAlias = SafeAlias(m.Alias);
            if (!usedAliases.Add(origAlias))
                throw new ArgumentException($"Tekrarlanan alias: {origAlias}");
            var op = m.Op.ToLowerInvariant();
            string expr;

            // Only COUNT(*) accepts the '*' pseudo-column; any other op with '*' is rejected.
            if (m.Column == "*")
            {
                if (op != "count") throw new ArgumentException("Column '*' sadece count ile kullanilabilir.");
                expr = "COUNT(*)";
            }
            else
            {
                var column = Resolve(m.Column);
                var bracketed = "[" + Sanitize(column.ColumnName) + "]";

                // Sum and avg need numeric columns; min, max and the counts work on any type.
                if ((op is "sum" or "avg") && !NumericTypes.Contains(column.DataType))
                    throw new ArgumentException($"{op} icin sayisal kolon gerekli: {m.Column}");

                // ISNULL makes SUM treat missing values as 0, and AVG casts to float first so
                // integer columns are not averaged with integer division; both are then fixed to
                // decimal(28,4).
                expr = op switch
                {
                    "sum" => $"CAST(SUM(ISNULL({bracketed}, 0)) AS decimal(28,4))",
                    "avg" => $"CAST(AVG(CAST({bracketed} AS float)) AS decimal(28,4))",
                    "count" => $"COUNT({bracketed})",
                    "countdistinct" => $"COUNT(DISTINCT {bracketed})",
                    "min" => $"MIN({bracketed})",
                    "max" => $"MAX({bracketed})",
                    _ => throw new ArgumentException($"Gecersiz op: {m.Op}")
                };
            }

            var safe = $"m{mIndex++}";
            projections.Add($"{expr} AS {safe}");
            keyMap.Add((origAlias, safe));
        }

        // Exclude conditions are appended after the shared filter clause, and their parameters
        // join the same parameter set.
        var (whereSql, parameters) = BuildWhereClause(columnsByName, request.Filters);

        // Exclude: belirli kolonlarda verilen degerleri (ornek: sistem hesaplari "000")
        // sonuctan cikar. Degerler parametre olarak gonderilir.
        var exSqlBuilder = new StringBuilder(whereSql);
        var exIndex = 0;
        foreach (var ex in request.Exclude ?? new List<FilterValue>())
        {
            // An exclude entry with no values adds no condition.
            if (ex.Values is not { Count: > 0 }) continue;
            var col = Resolve(ex.ColumnName);
            // Parameter names carry both the exclude index and the value index, e.g. ex1_0, ex1_1,
            // so they never collide with the p-prefixed filter parameters.
            var names = ex.Values.Select((v, i) =>
            {
                var pName = $"ex{exIndex}_{i}";
                parameters.Add(pName, v);
                return "@" + pName;
            }).ToList();
            exIndex++;
            // Starts the WHERE clause only if neither filters nor earlier excludes have already
            // started it.
            exSqlBuilder.Append(exSqlBuilder.Length == 0 ? " WHERE " : " AND ");
            // NULL cells are not among the excluded values, so they stay (NOT IN alone would drop them).
            exSqlBuilder.Append($"([{Sanitize(col.ColumnName)}] IS NULL OR [{Sanitize(col.ColumnName)}] NOT IN ({string.Join(", ", names)}))");
        }
        whereSql = exSqlBuilder.ToString();

        var orderSql = "";
        // The order key is matched against client aliases and translated to the generated alias,
        // so no client text enters the ORDER BY.
        if (!string.IsNullOrWhiteSpace(request.OrderBy))
        {
            var orderKey = keyMap.FirstOrDefault(k => string.Equals(k.Orig, request.OrderBy, StringComparison.OrdinalIgnoreCase));
            // A default tuple has a null Safe value, which means no alias matched.
            if (orderKey.Safe is null) throw new ArgumentException($"OrderBy bulunamadi: {request.OrderBy}");
            orderSql = $"ORDER BY {orderKey.Safe} {(request.Desc ? "DESC" : "ASC")}";
        }
        else if (groupByCols.Count > 0)
        {
            // Without an explicit order, grouped results are sorted by the first dimension;
            // ungrouped results keep no ORDER BY.
            orderSql = "ORDER BY d0 ASC";
        }

        // Row limit defaults to and caps at 20,000; one extra row is fetched so truncation can be
        // detected without a second count query.
        var top = Math.Clamp(request.Top ?? 20000, 1, 20000);
        var fullViewName = $"[{Sanitize(report.ViewSchema)}].[{Sanitize(report.ViewName)}]";

        // When there are no dimensions the query has no GROUP BY and returns a single total row.
        var sql = $@"
            SELECT TOP ({top + 1}) {string.Join(", ", projections)}
            FROM {fullViewName}
            {whereSql}
            {(groupByCols.Count > 0 ? "GROUP BY " + string.Join(", ", groupByCols) : "")}
            {orderSql}";

        await using var conn = new SqlConnection(_logoConnectionString);
        var rowsRaw = (await conn.QueryAsync(new CommandDefinition(sql, parameters, commandTimeout: 60, cancellationToken: ct))).ToList();

        // For top = 20000, TOP (20001) is sent; a 20001st row means more groups exist, and it is
        // dropped by Take.
        var truncated = rowsRaw.Count > top;
        var rows = rowsRaw.Take(top).Select(r =>
        {
            var d = (IDictionary<string, object>)r;
            var row = new Dictionary<string, object?>();
            // Rows are rebuilt under the client aliases from keyMap, turning DBNull into null.
            foreach (var (orig, safe) in keyMap)
                row[orig] = d[safe] is DBNull ? null : d[safe];
            return row;
        }).ToList();

        return new AggregateResult(rows, truncated);
    }

    /// <summary>
    /// Turns client filters into a WHERE clause and matching Dapper parameters; returns an empty
    /// string when no filter applies, so callers can append AND or WHERE by length.
    /// </summary>
    private static (string WhereSql, DynamicParameters Parameters) BuildWhereClause(
        Dictionary<string, ReportColumn> columnsByName, List<FilterValue>? filters)
    {
        var whereParts = new StringBuilder();
        var parameters = new DynamicParameters();
        var paramIndex = 0;

        foreach (var f in filters ?? new List<FilterValue>())
        {
            // Filters naming unknown or non-filterable columns are skipped without error.
            if (!columnsByName.TryGetValue(f.ColumnName, out var col) || !col.IsFilterable)
                continue;

            // A values list takes precedence over Value/ValueTo and always becomes an IN list,
            // whatever the column's FilterType.
            if (f.Values is { Count: > 0 })
            {
                var colRef = "[" + Sanitize(col.ColumnName) + "]";
                var pName = $"p{paramIndex++}";
                // For the third filter with two values this yields @p2_0, @p2_1, one parameter per
                // value.
                var names = f.Values.Select((v, i) => $"@{pName}_{i}").ToList();
                for (var i = 0; i < f.Values.Count; i++)
                    parameters.Add($"{pName}_{i}", f.Values[i]);
                whereParts.Append(whereParts.Length == 0 ? " WHERE " : " AND ");
                whereParts.Append($"{colRef} IN ({string.Join(", ", names)})");
                continue;
            }

            // A filter with neither bound set adds no condition.
            if (string.IsNullOrWhiteSpace(f.Value) && string.IsNullOrWhiteSpace(f.ValueTo))
                continue;

            var bracketed = "[" + Sanitize(col.ColumnName) + "]";
            // The index is consumed before the switch, so a FilterType not handled below leaves a
            // gap in parameter names but adds nothing.
            var paramName = $"p{paramIndex++}";

            // Text uses a contains match, Select and Boolean use equality, and the range types add
            // a lower bound, an upper bound or both.
            switch (col.FilterType)
            {
                case FilterType.Text:
                    whereParts.Append(whereParts.Length == 0 ? " WHERE " : " AND ");
                    whereParts.Append($"{bracketed} LIKE @{paramName}");
                    parameters.Add(paramName, "%" + f.Value + "%");
                    break;

                case FilterType.Select:
                case FilterType.Boolean:
                    whereParts.Append(whereParts.Length == 0 ? " WHERE " : " AND ");
                    whereParts.Append($"{bracketed} = @{paramName}");
                    parameters.Add(paramName, f.Value);
                    break;

                // The lower date bound is inclusive from midnight of the given day.
                case FilterType.DateRange:
                    if (!string.IsNullOrWhiteSpace(f.Value))
                    {
                        whereParts.Append(whereParts.Length == 0 ? " WHERE " : " AND ");
                        whereParts.Append($"{bracketed} >= @{paramName}From");
                        // Like the in-memory path, this parse uses the invariant culture. A bad
                        // date throws FormatException.
                        parameters.Add(paramName + "From", DateTime.Parse(f.Value, CultureInfo.InvariantCulture));
                    }
                    if (!string.IsNullOrWhiteSpace(f.ValueTo))
                    {
                        whereParts.Append(whereParts.Length == 0 ? " WHERE " : " AND ");
                        whereParts.Append($"{bracketed} < @{paramName}To");
                        // The upper date bound is the next midnight, exclusive, so a ValueTo of
                        // day D includes rows at any time on D.
                        parameters.Add(paramName + "To", DateTime.Parse(f.ValueTo, CultureInfo.InvariantCulture).AddDays(1));
                    }
                    break;

                // Number bounds are inclusive on both ends and parsed with invariant culture, so
                // "1.5" is read with a dot; an unparsable number throws FormatException.
                case FilterType.NumberRange:
                    if (!string.IsNullOrWhiteSpace(f.Value))
                    {
                        whereParts.Append(whereParts.Length == 0 ? " WHERE " : " AND ");
                        whereParts.Append($"{bracketed} >= @{paramName}From");
                        parameters.Add(paramName + "From", decimal.Parse(f.Value, CultureInfo.InvariantCulture));
                    }
                    if (!string.IsNullOrWhiteSpace(f.ValueTo))
                    {
                        whereParts.Append(whereParts.Length == 0 ? " WHERE " : " AND ");
                        whereParts.Append($"{bracketed} <= @{paramName}To");
                        parameters.Add(paramName + "To", decimal.Parse(f.ValueTo, CultureInfo.InvariantCulture));
                    }
                    break;
            }
        }

        return (whereParts.ToString(), parameters);
    }

    /// <summary>
    /// Runs the report's stored procedure with no parameters and returns all its rows, keyed by the
    /// configured column names.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> ExecProcedureAsync(Report report, CancellationToken ct)
    {
        var fullProcName = $"[{Sanitize(report.ViewSchema)}].[{Sanitize(report.ViewName)}]";
        // Result columns are matched to configured columns by position: the i-th field gets the
        // name of the i-th column by SortOrder.
        var orderedColumns = report.Columns.OrderBy(c => c.SortOrder).ToList();

        await using var conn = new SqlConnection(_logoConnectionString);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = fullProcName;
        cmd.CommandType = CommandType.StoredProcedure;
        cmd.CommandTimeout = 60;

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        var rows = new List<Dictionary<string, object?>>();
        while (await reader.ReadAsync(ct))
        {
            var row = new Dictionary<string, object?>();
            // Extra procedure fields beyond the configured columns, or configured columns beyond
            // the fields, are ignored.
            for (var i = 0; i < orderedColumns.Count && i < reader.FieldCount; i++)
            {
                var value = reader.GetValue(i);
                row[orderedColumns[i].ColumnName] = value is DBNull ? null : value;
            }
            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// In-memory counterpart of the view path: filter, count, sort, then page with the same 1–500
    /// size bounds.
    /// </summary>
    private async Task<ReportQueryResult> QueryProcedureAsync(Report report, ReportQueryRequest request, CancellationToken ct)
    {
        var columnsByName = report.Columns.ToDictionary(c => c.ColumnName, c => c, StringComparer.OrdinalIgnoreCase);

        // The whole procedure result is loaded each call, so paging reduces only what is returned,
        // not what is read.
        var allRows = await ExecProcedureAsync(report, ct);

        var filtered = ApplyFiltersInMemory(allRows, columnsByName, request.Filters).ToList();
        // The total is taken after filtering and before paging, matching the COUNT(*) of the view
        // path.
        var total = filtered.Count;

        // Unlike the view path, the fallback sort column is the first by SortOrder.
        var sortColumn = request.SortColumn != null && columnsByName.ContainsKey(request.SortColumn)
            ? request.SortColumn
            : report.Columns.OrderBy(c => c.SortOrder).First().ColumnName;

        var sorted = ApplySortInMemory(filtered, sortColumn, request.SortDesc);

        var page = Math.Max(1, request.Page);
        var pageSize = Math.Clamp(request.PageSize, 1, 500);

        // Skipping past the last page yields an empty list rather than an error.
        var paged = sorted.Skip((page - 1) * pageSize).Take(pageSize).ToList();
        var columns = report.Columns.OrderBy(c => c.SortOrder).Select(c => c.ColumnName).ToList();

        return new ReportQueryResult(columns, paged, total);
    }

    /// <summary>
    /// Returns every filtered row sorted ascending by the first column; no row cap applies, so
    /// Truncated is always false.
    /// </summary>
    private async Task<ReportFullDataResult> QueryAllProcedureAsync(
        Report report, List<FilterValue>? filters, CancellationToken ct)
    {
        var columnsByName = report.Columns.ToDictionary(c => c.ColumnName, c => c, StringComparer.OrdinalIgnoreCase);
        var allRows = await ExecProcedureAsync(report, ct);
        var filtered = ApplyFiltersInMemory(allRows, columnsByName, filters).ToList();

        var sortColumn = report.Columns.OrderBy(c => c.SortOrder).First().ColumnName;
        var sorted = ApplySortInMemory(filtered, sortColumn, false);
        var columns = report.Columns.OrderBy(c => c.SortOrder).Select(c => c.ColumnName).ToList();

        return new ReportFullDataResult(columns, sorted, Truncated: false);
    }

    /// <summary>
    /// Applies only filters on known, filterable columns that carry a value, a bound or a values
    /// list; a row must match all of them.
    /// </summary>
    private static IEnumerable<Dictionary<string, object?>> ApplyFiltersInMemory(
        List<Dictionary<string, object?>> rows,
        Dictionary<string, ReportColumn> columnsByName,
        List<FilterValue>? filters)
    {
        var activeFilters = (filters ?? new List<FilterValue>())
            .Where(f => columnsByName.TryGetValue(f.ColumnName, out var c)
                        && c.IsFilterable
                        && (!string.IsNullOrWhiteSpace(f.Value) || !string.IsNullOrWhiteSpace(f.ValueTo) || (f.Values?.Count ?? 0) > 0))
            .Select(f => (Filter: f, Column: columnsByName[f.ColumnName]))
            .ToList();

        // With no active filters the original list is returned as is.
        if (activeFilters.Count == 0) return rows;

        // Evaluated lazily; callers materialise the result with ToList.
        return rows.Where(row => activeFilters.All(af => MatchesFilter(row, af.Column, af.Filter)));
    }

    /// <summary>
    /// Decides whether one row passes one filter, using the same rules as BuildWhereClause where
    /// possible.
    /// </summary>
    private static bool MatchesFilter(Dictionary<string, object?> row, ReportColumn col, FilterValue filter)
    {
        // A row without the column leaves rawValue null, which then matches nothing but an empty
        // string.
        row.TryGetValue(col.ColumnName, out var rawValue);

        // Values are compared as invariant-culture strings ignoring case, so a cell 5 matches "5"
        // but 5.0 formatted as "5" does not match "5.0".
        if (filter.Values is { Count: > 0 })
        {
            var rawStr = Convert.ToString(rawValue, CultureInfo.InvariantCulture) ?? string.Empty;
            return filter.Values.Any(v => string.Equals(rawStr, v, StringComparison.OrdinalIgnoreCase));
        }

        switch (col.FilterType)
        {
            case FilterType.Text:
            {
                var str = Convert.ToString(rawValue, CultureInfo.InvariantCulture) ?? string.Empty;
                // Contains ignores case, unlike the SQL LIKE, whose case handling depends on the
                // column collation.
                return string.IsNullOrEmpty(filter.Value) || str.Contains(filter.Value, StringComparison.OrdinalIgnoreCase);
            }

            case FilterType.Select:
            case FilterType.Boolean:
            {
                var str = Convert.ToString(rawValue, CultureInfo.InvariantCulture) ?? string.Empty;
                return string.Equals(str, filter.Value, StringComparison.OrdinalIgnoreCase);
            }

            case FilterType.DateRange:
            {
                // Only DateTime or DateTimeOffset cells can pass a date filter; nulls and strings
                // are rejected.
                if (rawValue is not DateTime and not DateTimeOffset) return false;
                var dt = rawValue is DateTimeOffset dto ? dto.DateTime : (DateTime)rawValue;
                if (!string.IsNullOrWhiteSpace(filter.Value) && dt < DateTime.Parse(filter.Value, CultureInfo.InvariantCulture)) return false;
                // Same exclusive next-midnight upper bound as the SQL path.
                if (!string.IsNullOrWhiteSpace(filter.ValueTo) && dt >= DateTime.Parse(filter.ValueTo, CultureInfo.InvariantCulture).AddDays(1)) return false;
                return true;
            }

            case FilterType.NumberRange:
            {
                // A null number never passes a range filter; other values go through
                // Convert.ToDecimal, which throws for text that is not numeric.
                if (rawValue is null) return false;
                var num = Convert.ToDecimal(rawValue, CultureInfo.InvariantCulture);
                if (!string.IsNullOrWhiteSpace(filter.Value) && num < decimal.Parse(filter.Value, CultureInfo.InvariantCulture)) return false;
                if (!string.IsNullOrWhiteSpace(filter.ValueTo) && num > decimal.Parse(filter.ValueTo, CultureInfo.InvariantCulture)) return false;
                return true;
            }

            default:
                return true;
        }
    }

    /// <summary>
    /// Returns a sorted copy; the input list is not reordered.
    /// </summary>
    private static List<Dictionary<string, object?>> ApplySortInMemory(
        List<Dictionary<string, object?>> rows, string columnName, bool desc)
    {
        // List.Sort is not stable, so rows with equal keys may come back in any order.
        var sorted = new List<Dictionary<string, object?>>(rows);
        sorted.Sort((a, b) =>
        {
            a.TryGetValue(columnName, out var av);
            b.TryGetValue(columnName, out var bv);

            // Nulls sort first ascending and last descending.
            if (av is null && bv is null) return 0;
            if (av is null) return desc ? 1 : -1;
            if (bv is null) return desc ? -1 : 1;

            int cmp;
            // Same-typed comparable values use their own order; mixed or non-comparable types fall
            // back to a case-insensitive comparison of invariant strings, so 10 and "9" compare as
            // "10" < "9".
            if (av is IComparable ac && av.GetType() == bv.GetType())
                cmp = ac.CompareTo(bv);
            else
                cmp = string.Compare(Convert.ToString(av, CultureInfo.InvariantCulture), Convert.ToString(bv, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);

            return desc ? -cmp : cmp;
        });
        return sorted;
    }

    /// <summary>
    /// Central access check: an inactive report, a missing report and a forbidden report all return
    /// null.
    /// </summary>
    private async Task<Report?> LoadAuthorizedReportAsync(int reportId, int userId, bool isAdmin, CancellationToken ct)
    {
        var report = await _db.Reports
            .Include(r => r.Columns)
            .Include(r => r.Permissions)
            .Include(r => r.SummaryMetrics)
            .FirstOrDefaultAsync(r => r.Id == reportId && r.IsActive, ct);

        if (report is null) return null;

        // Same rule as the menu: admin, open report with no permission rows, or listed user.
        var hasAccess = isAdmin || report.Permissions.Count == 0 || report.Permissions.Any(p => p.UserId == userId);
        return hasAccess ? report : null;
    }

    /// <summary>
    /// Returns up to 200 distinct values of one filterable column for filter dropdowns, as strings.
    /// </summary>
    public async Task<List<string>?> GetDistinctColumnValuesAsync(
        int reportId, int userId, bool isAdmin, string columnName, CancellationToken ct = default)
    {
        var report = await LoadAuthorizedReportAsync(reportId, userId, isAdmin, ct);
        if (report is null) return null;

        // A column that is not filterable is treated like an unknown one and yields null.
        var column = report.Columns.FirstOrDefault(c => c.IsFilterable && string.Equals(c.ColumnName, columnName, StringComparison.OrdinalIgnoreCase));
        if (column is null) return null;

        if (report.IsStoredProcedure)
        {
            var procRows = await ExecProcedureAsync(report, ct);
            // Nulls and empty strings are dropped, and values differing only in case collapse into
            // one before the 200 limit is taken.
            return procRows
                .Select(r => r.TryGetValue(column.ColumnName, out var v) ? v : null)
                .Where(v => v is not null && (v is not string s || s.Length != 0))
                .Select(v => Convert.ToString(v, CultureInfo.InvariantCulture) ?? string.Empty)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(v => v, StringComparer.OrdinalIgnoreCase)
                .Take(200)
                .ToList();
        }

        var fullViewName = $"[{Sanitize(report.ViewSchema)}].[{Sanitize(report.ViewName)}]";
        var col = "[" + Sanitize(column.ColumnName) + "]";

        // Text-like types are detected by name, so char, varchar, nvarchar and text all exclude
        // empty strings.
        var isTextLike = column.DataType.Contains("char", StringComparison.OrdinalIgnoreCase)
                         || column.DataType.Contains("text", StringComparison.OrdinalIgnoreCase);
        var notEmptySql = isTextLike ? $"AND {col} <> ''" : string.Empty;

        // Ondalikli sayi turlerinde deger decimal(28,4)'e cevrilip metne donusturulur;
        // sonuctaki gereksiz sondaki sifirlar (ornek: "350.75280000" -> "350.7528") temizlenir.
        var isFractional = Regex.IsMatch(column.DataType, @"float|real|decimal|numeric|money", RegexOptions.IgnoreCase);
        var nvarCharCast = isFractional
            ? $"CONVERT(nvarchar(200), CAST({col} AS decimal(28,4)))"
            : $"CONVERT(nvarchar(200), {col})";

        // DISTINCT TOP with ORDER BY Value sorts the text form, so numbers come back in string
        // order, such as "10" before "9".
        var sql = $@"
            SELECT DISTINCT TOP (200) {nvarCharCast} AS Value
            FROM {fullViewName}
            WHERE {col} IS NOT NULL {notEmptySql}
            ORDER BY Value";

        await using var conn = new SqlConnection(_logoConnectionString);
        var values = await conn.QueryAsync<string>(
            new CommandDefinition(sql, cancellationToken: ct));

        // Values of non-fractional types are returned as SQL Server formatted them.
        if (!isFractional) return values.ToList();

        // Only values containing a dot are trimmed, so "1200" keeps its zeros while "12.0000"
        // becomes "12"; Distinct then merges values that became equal.
        return values
            .Select(v => v.Contains('.') ? v.TrimEnd('0').TrimEnd('.') : v)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Sums debit and credit per group over a date range; returns null for stored-procedure reports
    /// or when any requested column is not defined on the report.
    /// </summary>
    public async Task<List<AccountBalanceDto>?> GetAccountBalancesAsync(
        int reportId, int userId, bool isAdmin, AccountBalanceRequest request, CancellationToken ct = default)
    {
        var report = await LoadAuthorizedReportAsync(reportId, userId, isAdmin, ct);
        if (report is null || report.IsStoredProcedure) return null;

        var columnsByName = report.Columns.ToDictionary(c => c.ColumnName, c => c, StringComparer.OrdinalIgnoreCase);
        // Group, debit, credit and date columns are required; the label column is optional but
        // must exist when given.
        var required = new[] { request.GroupColumn, request.DebitColumn, request.CreditColumn, request.DateColumn };
        if (!required.All(columnsByName.ContainsKey)
            || (request.LabelColumn is not null && !columnsByName.ContainsKey(request.LabelColumn)))
            return null;

        var fullViewName = $"[{Sanitize(report.ViewSchema)}].[{Sanitize(report.ViewName)}]";
        var groupCol = "[" + Sanitize(request.GroupColumn) + "]";
        // A prefix length outside 1–50 is ignored; with prefix 3, codes "120" and "120.01" fall
        // into the same group "120".
        var prefix = request.GroupPrefixLength is > 0 and <= 50 ? request.GroupPrefixLength : null;
        var groupExpr = prefix is null ? groupCol : $"LEFT({groupCol}, {prefix})";

        var debitCol = "[" + Sanitize(request.DebitColumn) + "]";
        var creditCol = "[" + Sanitize(request.CreditColumn) + "]";
        var dateCol = "[" + Sanitize(request.DateColumn) + "]";
        var labelCol = request.LabelColumn is null ? null : "[" + Sanitize(request.LabelColumn) + "]";
        // With a prefix, the label comes only from the row whose whole code equals the prefix,
        // e.g. the "120" row's label for group "120"; if no such row exists, the label is NULL.
        var labelExpr = labelCol is null
            ? "CAST(NULL AS nvarchar(200)) AS Label"
            : prefix is null
                ? $"MAX({labelCol}) AS Label"
                : $"MAX(CASE WHEN {groupCol} = LEFT({groupCol}, {prefix}) THEN {labelCol} END) AS Label";

        // Without From, the range is open at the start, so the sums cover everything up to and
        // including the To day.
        var whereClause = request.From is null
            ? $"WHERE {dateCol} < @toExclusive"
            : $"WHERE {dateCol} >= @from AND {dateCol} < @toExclusive";

        var sql = $@"
            SELECT {groupExpr} AS GroupValue, {labelExpr}, CAST(SUM(ISNULL({debitCol}, 0)) AS decimal(18,4)) AS Debit, CAST(SUM(ISNULL({creditCol}, 0)) AS decimal(18,4)) AS Credit
            FROM {fullViewName}
            {whereClause}
            GROUP BY {groupExpr}";

        await using var conn = new SqlConnection(_logoConnectionString);
        // Times are dropped from both bounds and To is moved to the next midnight, so the To day
        // counts in full.
        var rows = await conn.QueryAsync<AccountBalanceDto>(
            new CommandDefinition(sql,
                new { from = request.From?.Date, toExclusive = request.To.Date.AddDays(1) },
                commandTimeout: 60,
                cancellationToken: ct));

        return rows.ToList();
    }

    /// <summary>
    /// Returns the user's saved pivot layout for the report, or null when none exists or access is
    /// denied.
    /// </summary>
    public async Task<PivotStateDto?> GetPivotStateAsync(int reportId, int userId, bool isAdmin, CancellationToken ct = default)
    {
        var report = await LoadAuthorizedReportAsync(reportId, userId, isAdmin, ct);
        if (report is null) return null;

        // One stored state per report and user pair is assumed; FirstOrDefault takes the first
        // match.
        var state = await _db.PivotViewStates
            .FirstOrDefaultAsync(s => s.ReportId == reportId && s.UserId == userId, ct);

        return state is null ? null : new PivotStateDto(state.ConfigJson, state.UpdatedAt);
    }

    /// <summary>
    /// Creates or overwrites the caller's pivot layout; returns false only when the report is not
    /// accessible.
    /// </summary>
    public async Task<bool> SavePivotStateAsync(int reportId, int userId, bool isAdmin, string configJson, CancellationToken ct = default)
    {
        var report = await LoadAuthorizedReportAsync(reportId, userId, isAdmin, ct);
        if (report is null) return false;

        var state = await _db.PivotViewStates
            .FirstOrDefaultAsync(s => s.ReportId == reportId && s.UserId == userId, ct);

        // A new state is added to the context only when none exists, so repeated saves update the
        // same row.
        if (state is null)
        {
            state = new PivotViewState { ReportId = reportId, UserId = userId };
            _db.PivotViewStates.Add(state);
        }

        state.ConfigJson = configJson;
        // The timestamp is UTC and is returned with the layout by GetPivotStateAsync.
        state.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// Columns are listed by SortOrder, metrics in loaded order, and the KPI card definitions are
    /// read from the stored JSON through KpiCardsSerializer.
    /// </summary>
    private static ReportSchemaDto BuildSchemaDto(Report report) => new(
        report.Id,
        report.Name,
        report.Description,
        report.Columns.OrderBy(c => c.SortOrder).Select(c => new ReportColumnDto(
            c.ColumnName, c.DisplayName, c.DataType, c.IsVisibleInGrid, c.IsFilterable, c.FilterType, c.SortOrder)).ToList(),
        report.SummaryMetrics.Select(m => new ReportSummaryMetricDto(
            m.ColumnName, m.Label, m.AggregateType)).ToList(),
        KpiCardsSerializer.Deserialize(report.KpiCardsJson));

    /// <summary>
    /// Removes brackets and single quotes so an identifier cannot close the surrounding brackets;
    /// "dbo]x" becomes "dbox", and every call site wraps the result in brackets.
    /// </summary>
    internal static string Sanitize(string identifier)
    {
        return identifier.Replace("]", "").Replace("[", "").Replace("'", "");
    }
}
