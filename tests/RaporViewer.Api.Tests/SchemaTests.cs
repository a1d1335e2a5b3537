/*
 * Tests call the admin schema endpoints, which list companies, views and stored procedures in the
 * source database and propose report columns for them. Each test signs in as admin and compares
 * the responses with the sample database's known objects, relying on the DTOs' record equality.
 */
using System.Net.Http.Json;
using RaporViewer.Api.Dtos;
using RaporViewer.Api.Models;

namespace RaporViewer.Api.Tests;

/// <summary>Schema browsing over the ERP stand-in's sample database (J7 to J9).</summary>
public class SchemaTests(ApiFactory factory) : IClassFixture<ApiFactory>
{
    [Fact]
    public async Task J7_Companies_ListedByNumber()
    {
        var admin = await factory.LoginAsync();
        var companies = await admin.GetFromJsonAsync<List<FirmaDto>>("api/admin/schema/firmalar");
        // Exact list equality also fixes the order: companies are sorted by number, with the
        // number also given as three-digit text.
        Assert.Equal([new FirmaDto(1, "001", "Ornek Ticaret A.S."), new FirmaDto(2, "002", "Deneme Sanayi Ltd.")], companies);
    }

    [Fact]
    public async Task J8_Views_SearchCompanyColumnsAndSuggestions()
    {
        var admin = await factory.LoginAsync();
        var cari = new SqlViewDto("dbo", "RV_001_CARI_HAREKET");
        // The search "cari" finds a view whose name is in capitals, so matching ignores case here.
        Assert.Equal([cari], await admin.GetFromJsonAsync<List<SqlViewDto>>("api/admin/schema/views?search=cari"));
        // firmaNr 1 selects the view carrying the 001 code, and company 2 has none. With no
        // filter, views not tied to a company, such as RV_FIRMALAR, are listed as well.
        Assert.Equal([cari], await admin.GetFromJsonAsync<List<SqlViewDto>>("api/admin/schema/views?firmaNr=1"));
        Assert.Empty((await admin.GetFromJsonAsync<List<SqlViewDto>>("api/admin/schema/views?firmaNr=2"))!);
        Assert.Contains(new SqlViewDto("dbo", "RV_FIRMALAR"), (await admin.GetFromJsonAsync<List<SqlViewDto>>("api/admin/schema/views"))!);

        var columns = await admin.GetFromJsonAsync<List<SqlColumnDto>>("api/admin/schema/views/dbo/RV_001_CARI_HAREKET/columns");
        Assert.Equal(["HesapKodu", "HesapAdi", "Tarih", "Borc", "Alacak", "Aciklama", "Onayli"], columns!.Select(c => c.ColumnName));
        Assert.Equal(["nvarchar", "nvarchar", "datetime", "decimal", "decimal", "nvarchar", "bit"], columns!.Select(c => c.DataType));

        // Suggested filter types follow the SQL type: nvarchar gives Text, datetime gives
        // DateRange, decimal gives NumberRange and bit gives Boolean. Display names are split from
        // the column name, so HesapKodu becomes "Hesap Kodu", and sort orders start at 0.
        var suggested = await admin.GetFromJsonAsync<List<ReportColumnInput>>("api/admin/schema/views/dbo/RV_001_CARI_HAREKET/suggested-columns");
        Assert.Equal(
            [FilterType.Text, FilterType.Text, FilterType.DateRange, FilterType.NumberRange, FilterType.NumberRange, FilterType.Text, FilterType.Boolean],
            suggested!.Select(c => c.FilterType));
        Assert.Equal(("Hesap Kodu", 0, true), (suggested![0].DisplayName, suggested[0].SortOrder, suggested[0].IsVisibleInGrid));
    }

    [Fact]
    public async Task J9_Procedures_SearchAndSuggestedColumns()
    {
        var admin = await factory.LoginAsync();
        Assert.Equal([new SqlViewDto("dbo", "RV_001_STOK_LISTESI")], await admin.GetFromJsonAsync<List<SqlViewDto>>("api/admin/schema/procedures?search=STOK"));
        Assert.Empty((await admin.GetFromJsonAsync<List<SqlViewDto>>("api/admin/schema/procedures?search=fatura"))!);

        var suggested = await admin.GetFromJsonAsync<List<ReportColumnInput>>("api/admin/schema/procedures/dbo/RV_001_STOK_LISTESI/suggested-columns");
        // Procedure result columns are named positionally from col_0 onward, while the result
        // set's own column names become the display names.
        Assert.Equal(["col_0", "col_1", "col_2", "col_3"], suggested!.Select(c => c.ColumnName));
        Assert.Equal(["StokKodu", "StokAdi", "SonGiris", "Miktar"], suggested!.Select(c => c.DisplayName));
        Assert.Equal([FilterType.Text, FilterType.Text, FilterType.DateRange, FilterType.NumberRange], suggested!.Select(c => c.FilterType));
    }
}
