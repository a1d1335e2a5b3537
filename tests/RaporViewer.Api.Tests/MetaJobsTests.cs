/*
 * Integration tests drive the API over HTTP through a shared ApiFactory fixture, which supplies
 * clients, admin logins, throwaway users and report definitions. Each test signs in as admin and
 * builds the users and reports it needs. It then checks status codes and bodies for login, user
 * administration, report definition editing, the per-user report menu and schema, and saved pivot
 * layouts. xUnit's class fixture shares one factory across the class's tests. So tests create
 * their own users and reports, and they assert with Contains where other tests' data may also be
 * present.
 */
using System.Net;
using System.Net.Http.Json;
using RaporViewer.Api.Dtos;
using RaporViewer.Api.Models;

namespace RaporViewer.Api.Tests;

/// <summary>Sign-in, users, report definitions, menu, schema and pivot layouts (meta database only).</summary>
public class MetaJobsTests(ApiFactory factory) : IClassFixture<ApiFactory>
{
    [Fact]
    public async Task J4_Login_IssuesToken_AndRefusesWrongPasswordAndInactiveUser()
    {
        // A fresh client with no token, reused for the wrong-password, inactive-user and no-token
        // checks, so those refusals depend only on what is sent.
        var client = factory.CreateClient();
        var ok = await client.PostAsJsonAsync("api/auth/login", new LoginRequest("admin", "Admin.123"));
        var login = await ok.Content.ReadFromJsonAsync<LoginResponse>();
        Assert.Equal(UserRole.Admin, login!.Role);
        // ExpiresAt is compared with UTC now, so the response must carry a future UTC expiry.
        Assert.True(login.ExpiresAt > DateTime.UtcNow);

        var wrong = await client.PostAsJsonAsync("api/auth/login", new LoginRequest("admin", "yanlis"));
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);

        var admin = await factory.LoginAsync();
        var (userId, _) = await factory.CreateUserAsync(admin);
        var user = (await admin.GetFromJsonAsync<List<UserDto>>("api/admin/users"))!.Single(u => u.Id == userId);
        // False for the active flag and null for the password deactivate the user while keeping
        // name and role. The login below, with the password this test assumes CreateUserAsync set,
        // must then be refused.
        await admin.PutAsJsonAsync($"api/admin/users/{userId}", new UpdateUserRequest(user.FullName, user.Role, false, null));
        var inactive = await client.PostAsJsonAsync("api/auth/login", new LoginRequest(user.Username, "Kullanici.1"));
        Assert.Equal(HttpStatusCode.Unauthorized, inactive.StatusCode);

        // A report endpoint called without any token answers 401.
        var noToken = await client.GetAsync("api/reports");
        Assert.Equal(HttpStatusCode.Unauthorized, noToken.StatusCode);
    }

    [Fact]
    public async Task J5_Users_ListCreateUpdateDelete()
    {
        var admin = await factory.LoginAsync();
        var created = await admin.PostAsJsonAsync("api/admin/users", new CreateUserRequest("ayse", "Ayse.123", "Ayse Yilmaz", UserRole.Manager));
        var ayse = await created.Content.ReadFromJsonAsync<UserDto>();
        Assert.True(ayse!.IsActive);

        // Usernames are unique: a second create with the same username returns 409 whatever the
        // other fields hold.
        var duplicate = await admin.PostAsJsonAsync("api/admin/users", new CreateUserRequest("ayse", "x", "Baska", UserRole.Manager));
        Assert.Equal(HttpStatusCode.Conflict, duplicate.StatusCode);

        var users = await admin.GetFromJsonAsync<List<UserDto>>("api/admin/users");
        Assert.Contains(users!, u => u.Username == "admin" && u.Role == UserRole.Admin);
        Assert.Contains(users!, u => u.Username == "ayse");

        // A non-null password in the update replaces the old one. The old password is then refused
        // and the new one signs in.
        var update = await admin.PutAsJsonAsync($"api/admin/users/{ayse.Id}", new UpdateUserRequest("Ayse Kaya", UserRole.Manager, true, "Yeni.456"));
        Assert.Equal(HttpStatusCode.NoContent, update.StatusCode);
        var anon = factory.CreateClient();
        Assert.Equal(HttpStatusCode.Unauthorized, (await anon.PostAsJsonAsync("api/auth/login", new LoginRequest("ayse", "Ayse.123"))).StatusCode);
        var asAyse = await factory.LoginAsync("ayse", "Yeni.456");
        // A Manager can sign in, but the admin user list returns 403, unlike the 401 given for a
        // missing token.
        Assert.Equal(HttpStatusCode.Forbidden, (await asAyse.GetAsync("api/admin/users")).StatusCode);

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"api/admin/users/{ayse.Id}")).StatusCode);
        // The second delete finds nothing and returns 404 instead of repeating the 204.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"api/admin/users/{ayse.Id}")).StatusCode);
        Assert.DoesNotContain((await admin.GetFromJsonAsync<List<UserDto>>("api/admin/users"))!, u => u.Username == "ayse");
    }

    [Fact]
    public async Task J6_ReportDefinitions_CreateGetUpdateReplacesChildrenDelete()
    {
        var admin = await factory.LoginAsync();
        var (userId, _) = await factory.CreateUserAsync(admin);
        // CariReport receives the same user id twice, yet the detail lists it once, so allowed
        // users come back without duplicates.
        var id = await ApiFactory.CreateReportAsync(admin, ApiFactory.CariReport("J6 Rapor", userId, userId));

        var detail = await admin.GetFromJsonAsync<ReportAdminDetailDto>($"api/admin/reports/{id}");
        Assert.Equal(["HesapKodu", "HesapAdi", "Tarih", "Borc", "Alacak", "Onayli"], detail!.Columns.Select(c => c.ColumnName));
        Assert.Equal([userId], detail.AllowedUserIds);
        Assert.Single(detail.SummaryMetrics);

        // The update body has one column, no metrics and no allowed users. PUT replaces every
        // child list rather than merging, so the earlier six columns, the metric and the allowed
        // user all disappear.
        var changed = ApiFactory.CariReport("J6 Rapor 2") with
        {
            Columns = [new("Borc", "Borc", "decimal", true, true, FilterType.NumberRange, 0)],
            SummaryMetrics = []
        };
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync($"api/admin/reports/{id}", changed)).StatusCode);
        detail = await admin.GetFromJsonAsync<ReportAdminDetailDto>($"api/admin/reports/{id}");
        Assert.Equal("J6 Rapor 2", detail!.Name);
        Assert.Equal(["Borc"], detail.Columns.Select(c => c.ColumnName));
        Assert.Empty(detail.AllowedUserIds);
        Assert.Empty(detail.SummaryMetrics);

        var list = await admin.GetFromJsonAsync<List<ReportAdminListItemDto>>("api/admin/reports");
        Assert.Contains(list!, r => r.Id == id && r.ColumnCount == 1);

        // An unknown id returns 404 on update rather than creating a report.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PutAsJsonAsync("api/admin/reports/999999", changed)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"api/admin/reports/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"api/admin/reports/{id}")).StatusCode);
    }

    [Fact]
    public async Task J15_J16_MenuAndSchema_FollowPermissions()
    {
        var admin = await factory.LoginAsync();
        var (userId, user) = await factory.CreateUserAsync(admin);
        var (otherId, _) = await factory.CreateUserAsync(admin);
        // Three reports are created: one restricted to this user, one with no allowed users, which
        // everyone sees, and one restricted to another user.
        var mine = await ApiFactory.CreateReportAsync(admin, ApiFactory.CariReport("J15 Benim", userId));
        var open = await ApiFactory.CreateReportAsync(admin, ApiFactory.CariReport("J15 Herkes"));
        var others = await ApiFactory.CreateReportAsync(admin, ApiFactory.CariReport("J15 Baskasi", otherId));

        var menu = (await user.GetFromJsonAsync<List<ReportMenuItemDto>>("api/reports"))!.Select(m => m.Id).ToList();
        Assert.Contains(mine, menu);
        Assert.Contains(open, menu);
        Assert.DoesNotContain(others, menu);
        // Admin sees reports whatever their allowed-user lists say.
        var adminMenu = (await admin.GetFromJsonAsync<List<ReportMenuItemDto>>("api/reports"))!.Select(m => m.Id).ToList();
        Assert.Contains(others, adminMenu);

        var schema = await user.GetFromJsonAsync<ReportSchemaDto>($"api/reports/{mine}/schema");
        Assert.Equal("J15 Benim", schema!.Name);
        Assert.Equal("Hesap Kodu", schema.Columns[0].DisplayName);
        Assert.Equal(AggregateType.Sum, schema.SummaryMetrics.Single().AggregateType);
        // A report the user may not see answers 404 for its schema, not 403.
        Assert.Equal(HttpStatusCode.NotFound, (await user.GetAsync($"api/reports/{others}/schema")).StatusCode);
    }

    [Fact]
    public async Task J23_PivotState_SavedAndLoadedPerUser()
    {
        var admin = await factory.LoginAsync();
        var (userId, user) = await factory.CreateUserAsync(admin);
        var (otherId, other) = await factory.CreateUserAsync(admin);
        // Both users are allowed on this report, so the other user's empty result below comes from
        // per-user storage, not from permissions.
        var id = await ApiFactory.CreateReportAsync(admin, ApiFactory.CariReport("J23 Pivot", userId, otherId));
        var forbidden = await ApiFactory.CreateReportAsync(admin, ApiFactory.CariReport("J23 Yasak", otherId));

        Assert.Equal(HttpStatusCode.NoContent, (await user.PutAsJsonAsync($"api/reports/{id}/pivot-state", new SavePivotStateRequest("{\"rows\":[\"HesapKodu\"]}"))).StatusCode);
        // A second save overwrites the first, so only the latest JSON is read back.
        await user.PutAsJsonAsync($"api/reports/{id}/pivot-state", new SavePivotStateRequest("{\"rows\":[\"Tarih\"]}"));
        var state = await user.GetFromJsonAsync<PivotStateDto>($"api/reports/{id}/pivot-state");
        Assert.Equal("{\"rows\":[\"Tarih\"]}", state!.ConfigJson);

        // A user with no saved layout gets 204 No Content instead of an empty object.
        Assert.Equal(HttpStatusCode.NoContent, (await other.GetAsync($"api/reports/{id}/pivot-state")).StatusCode);
        // Saving a layout on a report the user is not allowed to see answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await user.PutAsJsonAsync($"api/reports/{forbidden}/pivot-state", new SavePivotStateRequest("{}"))).StatusCode);
    }
}
