/*
 * Tests run queries over two report definitions, one on a view and one on a stored procedure,
 * which ReportsAsync creates fresh for each test under unique names. They cover paged, filtered
 * and sorted queries, unpaged pivot data, Excel export, distinct values, grouped aggregates and
 * account balances. Each row is read as a dictionary of JsonElement values through the Text and
 * Number helpers. Expected values follow from the fixed sample rows of the source database, whose
 * view holds twelve rows in all.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ClosedXML.Excel;
using RaporViewer.Api.Dtos;

namespace RaporViewer.Api.Tests;

/// <summary>Report data over the ERP stand-in's sample view and procedure (J17 to J22).</summary>
public class ReportDataTests(ApiFactory factory) : IClassFixture<ApiFactory>
{
    /// <summary>
    /// Row values deserialize as JsonElement because the dictionary's value type is object.
    /// ToString gives the text of a string element and the raw JSON text of any other element.
    /// </summary>
    private static string Text(Dictionary<string, object?> row, string key) => ((JsonElement)row[key]!).ToString();
    /// <summary>
    /// GetDecimal throws unless the element is a JSON number, so numeric columns must be serialized
    /// as numbers, not strings.
    /// </summary>
    private static decimal Number(Dictionary<string, object?> row, string key) => ((JsonElement)row[key]!).GetDecimal();

    private async Task<(HttpClient Admin, int View, int Procedure)> ReportsAsync()
    {
        var admin = await factory.LoginAsync();
        // GUID suffixes keep the report names distinct across tests that share the fixture's
        // database.
        return (admin,
            await ApiFactory.CreateReportAsync(admin, ApiFactory.CariReport("Veri Cari " + Guid.NewGuid())),
            await ApiFactory.CreateReportAsync(admin, ApiFactory.StokReport("Veri Stok " + Guid.NewGuid())));
    }

    [Fact]
    public async Task J17_Query_FiltersSortsAndPages_ViewAndProcedure()
    {
        var (admin, view, procedure) = await ReportsAsync();
        // One value on a text column narrows by "120", and two values on the date column form a
        // range. With five matches, page 2 of size 2, sorted by Borc descending, holds the third
        // and fourth highest; the first of these is 750.25.
        var paged = await admin.PostAsJsonAsync($"api/reports/{view}/query", new ReportQueryRequest(
            [new("HesapKodu", "120", null), new("Tarih", "2026-01-01", "2026-02-28")], Page: 2, PageSize: 2, SortColumn: "Borc", SortDesc: true));
        var result = await paged.Content.ReadFromJsonAsync<ReportQueryResult>();
        Assert.Equal(5, result!.TotalCount);
        Assert.Equal(["HesapKodu", "HesapAdi", "Tarih", "Borc", "Alacak", "Onayli"], result.Columns);
        Assert.Equal(2, result.Rows.Count);
        Assert.Equal(("120.02.001", 750.25m), (Text(result.Rows[0], "HesapKodu"), Number(result.Rows[0], "Borc")));

        // A value list on one column, a boolean "true" and a lower bound of 1 together leave two
        // rows. Order makes the check independent of the server's row order.
        var listed = await (await admin.PostAsJsonAsync($"api/reports/{view}/query", new ReportQueryRequest(
            [new("HesapAdi", null, null, ["Akin Gida", "Beta Yapi"]), new("Onayli", "true", null), new("Borc", "1", null)])))
            .Content.ReadFromJsonAsync<ReportQueryResult>();
        Assert.Equal(2, listed!.TotalCount);
        Assert.Equal([1000m, 3200m], listed.Rows.Select(r => Number(r, "Borc")).Order());

        // Range bounds mean the same under a comma-decimal culture and a non-Gregorian calendar.
        foreach (var culture in new[] { "tr-TR", "th-TH" })
        {
            // Both the current culture and the default thread culture are set, so code that runs
            // on other threads during the request sees the same culture.
            CultureInfo.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture = new CultureInfo(culture);
            try
            {
                // Equal bounds of 750.25 must match exactly one row. Under tr-TR the dot is a
                // group separator, and th-TH's default calendar is Thai Buddhist, so the server
                // must parse these bounds independently of culture.
                var bounded = await (await admin.PostAsJsonAsync($"api/reports/{view}/query", new ReportQueryRequest(
                    [new("Borc", "750.25", "750.25"), new("Tarih", "2026-01-01", "2026-02-28")])))
                    .Content.ReadFromJsonAsync<ReportQueryResult>();
                Assert.Equal("120.02.001", Text(bounded!.Rows.Single(), "HesapKodu"));
            }
            finally
            {
                // Restored in finally, so a failed assertion does not leave later tests running
                // under a foreign culture.
                CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
                CultureInfo.DefaultThreadCurrentCulture = null;
            }
        }

        // Procedure columns are addressed by positional names col_0 to col_3. Page 2 of size 1
        // returns the second of two matches under a descending col_0 sort.
        var stock = await (await admin.PostAsJsonAsync($"api/reports/{procedure}/query", new ReportQueryRequest(
            [new("col_1", "KG", null), new("col_3", "100", null), new("col_2", "2026-01-01", "2026-03-01")], Page: 2, PageSize: 1, SortColumn: "col_0", SortDesc: true)))
            .Content.ReadFromJsonAsync<ReportQueryResult>();
        Assert.Equal(2, stock!.TotalCount);
        Assert.Equal(("ST001", 120.5m), (Text(stock.Rows.Single(), "col_0"), Number(stock.Rows.Single(), "col_3")));
    }

    [Fact]
    public async Task J18_PivotData_ReturnsAllFilteredRows()
    {
        var (admin, view, _) = await ReportsAsync();
        // Pivot data ignores paging and returns every filtered row. Truncated stays false when
        // nothing was cut.
        var result = await (await admin.PostAsJsonAsync($"api/reports/{view}/pivot-data", new PivotDataRequest([new("Onayli", "false", null)])))
            .Content.ReadFromJsonAsync<ReportFullDataResult>();
        Assert.False(result!.Truncated);
        // Order is compared exactly, so the rows are expected in ascending account-code order even
        // without a sort request.
        Assert.Equal(["120.01.002", "120.02.001", "320.01.002"], result.Rows.Select(r => Text(r, "HesapKodu")));
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsJsonAsync("api/reports/999999/pivot-data", new PivotDataRequest([]))).StatusCode);
    }

    [Fact]
    public async Task J19_Export_WritesWorkbookWithDisplayNames()
    {
        var (admin, view, _) = await ReportsAsync();
        // Export takes the same request body as the query endpoint.
        var response = await admin.PostAsJsonAsync($"api/reports/{view}/export", new ReportQueryRequest([new("HesapKodu", "320", null)]));
        Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", response.Content.Headers.ContentType!.MediaType);
        using var workbook = new XLWorkbook(await response.Content.ReadAsStreamAsync());
        var sheet = workbook.Worksheet("Rapor");
        // Row 1 holds display names such as "Hesap Kodu", not column names, and data starts on row
        // 2. The empty cell in row 5 shows that the filter left exactly three rows.
        Assert.Equal("Hesap Kodu", sheet.Cell(1, 1).GetString());
        Assert.Equal("Onayli", sheet.Cell(1, 6).GetString());
        Assert.Equal("320.01.001", sheet.Cell(2, 1).GetString());
        Assert.Equal("Efe Enerji", sheet.Cell(4, 2).GetString());
        Assert.True(sheet.Cell(5, 1).IsEmpty());
    }

    [Fact]
    public async Task J20_DistinctValues_ViewAndProcedure()
    {
        var (admin, view, procedure) = await ReportsAsync();
        // The names are compared in order, so distinct values arrive sorted.
        var names = await admin.GetFromJsonAsync<List<string>>($"api/reports/{view}/columns/HesapAdi/distinct-values");
        Assert.Equal(["Akin Gida", "Beta Yapi", "Cem Tekstil", "Delta Lojistik", "Efe Enerji", "Merkez Kasa"], names);
        var amounts = await admin.GetFromJsonAsync<List<string>>($"api/reports/{view}/columns/Borc/distinct-values");
        // Numbers come back as text. Order therefore sorts them as strings, which is why "400"
        // comes after "3200".
        Assert.Equal(["0", "1000", "1200", "2500.5", "3200", "400", "750.25"], amounts!.Order());
        // Not every report column serves distinct values: Alacak is among the report's columns,
        // yet it answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"api/reports/{view}/columns/Alacak/distinct-values")).StatusCode);

        var stock = await admin.GetFromJsonAsync<List<string>>($"api/reports/{procedure}/columns/col_1/distinct-values");
        Assert.Equal(["Makarna 500 gr", "Pirinc 10 kg", "Seker 25 kg", "Un 50 kg", "Zeytinyagi 5 lt"], stock);
    }

    [Fact]
    public async Task J21_Aggregate_DimensionsBucketsMeasuresExcludeOrderTop()
    {
        var (admin, view, _) = await ReportsAsync();
        // Groups by the month of Tarih, labelled "ay", with a sum, a row count over "*" and a
        // distinct count. Rows for account 100.01.001 are excluded first. Groups are then sorted
        // by the borc alias descending and cut to two, which sets Truncated.
        var byMonth = await (await admin.PostAsJsonAsync($"api/reports/{view}/aggregate", new AggregateRequest(
            [new("Tarih", "ay", "month")],
            [new("Borc", "sum", "borc"), new("*", "count", "adet"), new("HesapKodu", "countDistinct", "hesap")],
            Exclude: [new("HesapKodu", null, null, ["100.01.001"])], OrderBy: "borc", Desc: true, Top: 2)))
            .Content.ReadFromJsonAsync<AggregateResult>();
        Assert.True(byMonth!.Truncated);
        Assert.Equal(["2026-01", "2026-04"], byMonth.Rows.Select(r => Text(r, "ay")));
        // The top month totals 3500.5 of debit over 3 rows from 2 distinct accounts.
        Assert.Equal((3500.5m, 3m, 2m), (Number(byMonth.Rows[0], "borc"), Number(byMonth.Rows[0], "adet"), Number(byMonth.Rows[0], "hesap")));
        Assert.Equal((3200m, 2m), (Number(byMonth.Rows[1], "borc"), Number(byMonth.Rows[1], "adet")));

        // Two edges produce three buckets, numbered 0 to 2. Their counts of 7, 3 and 2 add up to
        // all twelve rows, so every row lands in some bucket.
        var buckets = await (await admin.PostAsJsonAsync($"api/reports/{view}/aggregate", new AggregateRequest(
            [new("Borc", "kova", Edges: [1500, 500])], [new("*", "count", "adet")])))
            .Content.ReadFromJsonAsync<AggregateResult>();
        Assert.False(buckets!.Truncated);
        Assert.Equal([(0m, 7m), (1m, 3m), (2m, 2m)], buckets.Rows.Select(r => (Number(r, "kova"), Number(r, "adet"))));

        // A dimension naming a column that the report lacks is rejected with 400.
        var unknown = await admin.PostAsJsonAsync($"api/reports/{view}/aggregate", new AggregateRequest([new("Yok")], [new("*", "count", "adet")]));
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
    }

    [Fact]
    public async Task J22_AccountBalances_GroupByPrefixWithAndWithoutFrom()
    {
        var (admin, view, _) = await ReportsAsync();
        // The local helper sorts by GroupValue, so assertions do not depend on the server's order.
        async Task<List<AccountBalanceDto>> Balances(AccountBalanceRequest request) =>
            (await (await admin.PostAsJsonAsync($"api/reports/{view}/account-balances", request)).Content.ReadFromJsonAsync<List<AccountBalanceDto>>())!
                .OrderBy(b => b.GroupValue).ToList();

        // Without From, balances take in every row up to the end date. GroupPrefixLength 3 groups
        // accounts by their first three characters, so 120.01.002 and 120.02.001 both fall under
        // "120".
        var closing = await Balances(new("HesapKodu", "Borc", "Alacak", "Tarih", new DateTime(2026, 4, 30), LabelColumn: "HesapAdi", GroupPrefixLength: 3));
        Assert.Equal(
            [("100", 400m, 1200m), ("120", 7450.75m, 2650.25m), ("320", 1200m, 2180.40m)],
            closing.Select(b => (b.GroupValue, b.Debit, b.Credit)));

        // With From set, only rows inside the window count, and with no prefix length each full
        // account code is its own group. Accounts with no movement in the window, such as the 120
        // accounts, are absent.
        var march = await Balances(new("HesapKodu", "Borc", "Alacak", "Tarih", new DateTime(2026, 3, 31), From: new DateTime(2026, 3, 1)));
        Assert.Equal(
            [("100.01.001", 400m, 0m), ("320.01.001", 1200m, 0m), ("320.01.002", 0m, 980.40m)],
            march.Select(b => (b.GroupValue, b.Debit, b.Credit)));

        // A debit column name the report does not have answers 404.
        var outside = await admin.PostAsJsonAsync($"api/reports/{view}/account-balances", new AccountBalanceRequest("HesapKodu", "Yok", "Alacak", "Tarih", DateTime.Today));
        Assert.Equal(HttpStatusCode.NotFound, outside.StatusCode);
    }
}
