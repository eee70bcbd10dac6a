/*
 * Exercises the gateway's session, profile, password, login-log, command-history, dashboard and
 * settings endpoints against one seeded database that every test in the class shares through the
 * class fixture. Tests read and change that shared state, so a test that alters a seeded value
 * other tests rely on, such as the admin password or the anonymous-login setting, sets it back
 * before it ends. Where a result depends on stored rows, such as an expired session or a closed
 * profile link, the test opens a fresh service scope and sets or checks UacDbContext directly.
 */
using System.Net;
using JALTENIA.AuthGateway.Database.Shared.DbContexts;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace JALTENIA.AuthGateway.Tests;

public class SelfServiceTests : IClassFixture<GatewayFactory>
{
    private readonly GatewayFactory _factory;
    private readonly HttpClient _client;

    public SelfServiceTests(GatewayFactory factory)
    {
        _factory = factory;
        // xUnit builds a new instance of this class for each test, so each test gets its own
        // client, but all of them share one factory and so one database.
        _client = factory.CreateClient();
    }

    /// <summary>
    /// Returns a token for the seeded administrator, which only works while the admin password is
    /// the seeded one; the password test restores it for that reason.
    /// </summary>
    private Task<string> AdminAsync() => Api.TokenAsync(_client, "gateway-admin-key", "admin", "Admin123!");

    /// <summary>
    /// Sends the request straight through the test server so that the connection's remote address
    /// can be set to loopback, and the endpoint sees a caller on the same machine; only the status
    /// code is returned.
    /// </summary>
    private async Task<int> ValidateFromThisMachineAsync(string sessionId) => (await _factory.Server.SendAsync(context =>
    {
        context.Request.Method = "GET";
        context.Request.Path = $"/api/v1/Session/{sessionId}/ValidateWSG";
        context.Connection.RemoteIpAddress = IPAddress.Loopback;
    })).Response.StatusCode;

    [Fact]
    public async Task SessionsAreListedReadCheckedAndEnded()
    {
        var admin = await AdminAsync();
        var (_, signIn) = await Api.SignInAsync(_client, "gateway-dev-key", "anonymous", null, anonymous: true);
        var sessionId = (string)signIn["session"]["id"];

        Assert.Contains(sessionId, (await Api.SendAsync(_client, HttpMethod.Get, "/api/v1/Session?activeOnly=true&pageSize=100", token: admin)).Body["data"].Select(s => (string)s["id"]));
        Assert.Equal(sessionId, (string)(await Api.SendAsync(_client, HttpMethod.Get, $"/api/v1/Session/{sessionId}", token: admin)).Body["id"]);
        // The anonymous session carries exactly these two permissions, and sorting makes the check
        // independent of the order the endpoint returns them in.
        Assert.Equal(new[] { "UAC.Config.Check", "UAC.Config.Download" },
            (await Api.SendAsync(_client, HttpMethod.Get, $"/api/v1/Session/{sessionId}/Permissions", token: admin)).Body.Select(p => (string)p["name"]).OrderBy(x => x));
        Assert.Equal("1377", (string)(await Api.SendAsync(_client, HttpMethod.Get, $"/api/v1/Session/{Guid.Empty}", token: admin)).Body["code"]);

        Assert.Equal(200, await ValidateFromThisMachineAsync(sessionId));
        Assert.Equal(404, await ValidateFromThisMachineAsync(Guid.NewGuid().ToString()));
        // Expires the session by moving ValidTo a minute into the past in the database, so the
        // test does not have to wait for it to lapse; the change is saved before the next request
        // is sent.
        using (var scope = _factory.Services.CreateScope())
        {
            var context = scope.ServiceProvider.GetRequiredService<UacDbContext>();
            var session = await context.Sessions.SingleAsync(x => x.Id == Guid.Parse(sessionId));
            session.ValidTo = DateTimeOffset.Now.AddMinutes(-1);
            await context.SaveChangesAsync();
        }
        // Once expired, the session fails validation with 401 instead of 200 and drops out of the
        // active-only list, but it still appears when activeOnly is false.
        Assert.Equal(401, await ValidateFromThisMachineAsync(sessionId));
        Assert.DoesNotContain(sessionId, (await Api.SendAsync(_client, HttpMethod.Get, "/api/v1/Session?activeOnly=true&pageSize=100", token: admin)).Body["data"].Select(s => (string)s["id"]));
        Assert.Contains(sessionId, (await Api.SendAsync(_client, HttpMethod.Get, "/api/v1/Session?activeOnly=false&pageSize=100", token: admin)).Body["data"].Select(s => (string)s["id"]));

        // Unlike expiry, deletion removes the session completely, so a later read by id gives 404.
        Assert.Equal(200, (await Api.SendAsync(_client, HttpMethod.Delete, $"/api/v1/Session/{sessionId}", token: admin)).Status);
        Assert.Equal(404, (await Api.SendAsync(_client, HttpMethod.Get, $"/api/v1/Session/{sessionId}", token: admin)).Status);
    }

    [Fact]
    public async Task ProfileAndPhotoAreReadAndChangedByTheSignedInUser()
    {
        var (_, signIn) = await Api.SignInAsync(_client, "gateway-dev-key", "user", "User123!");
        var token = (string)signIn["token"];
        var sessionId = (string)signIn["session"]["id"];

        Assert.Equal("Jan", (string)(await Api.SendAsync(_client, HttpMethod.Get, "/api/v1/Session/Profile", token: token)).Body["firstName"]);
        Assert.Equal(200, (await Api.SendAsync(_client, HttpMethod.Post, "/api/v1/Session/Profile",
            new { firstName = "Jana", lastName = "Nová", displayName = "Jana Nová", email = "jana@example.test" }, token)).Status);
        Assert.Equal("jana@example.test", (string)(await Api.SendAsync(_client, HttpMethod.Get, "/api/v1/Session/Profile", token: token)).Body["email"]);
        // A profile change does not edit the user in place: the identity gets a second user link,
        // ordered here by ValidFrom. The first link keeps the old first name and has a ValidTo in
        // the past, while the new link has no ValidTo.
        using (var scope = _factory.Services.CreateScope())
        {
            var links = await scope.ServiceProvider.GetRequiredService<UacDbContext>().UserIdentities
                .Where(x => x.Identity.Name == "user").OrderBy(x => x.ValidFrom).Include(x => x.User).ToListAsync();
            Assert.Equal(("Jan", true), (links[0].User.FirstName, links[0].ValidTo < DateTimeOffset.Now));
            Assert.Equal(("Jana", null), (links[1].User.FirstName, links[1].ValidTo));
        }

        // The cast to byte wraps each index, so the 5000 bytes cycle through 0 to 255, and a round
        // trip that truncated or reordered them would fail.
        var photo = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
        // The photo is sent as a JSON string holding Base64 and read back as raw bytes by session
        // id, without a token.
        Assert.Equal(200, (await Api.SendAsync(_client, HttpMethod.Post, "/api/v1/Session/Photo", $"\"{Convert.ToBase64String(photo)}\"", token)).Status);
        Assert.Equal(photo, await _client.GetByteArrayAsync($"/api/v1/Session/Photo/{sessionId}"));
        // A photo of 1,024,001 bytes is refused with code 1001, while the 5000-byte one above was
        // accepted.
        Assert.Equal("1001", (string)(await Api.SendAsync(_client, HttpMethod.Post, "/api/v1/Session/Photo", $"\"{Convert.ToBase64String(new byte[1024001])}\"", token)).Body["code"]);
    }

    [Fact]
    public async Task PasswordChangeNeedsTheOldPasswordAndTheNewOneSignsIn()
    {
        var (_, signIn) = await Api.SignInAsync(_client, "gateway-admin-key", "admin", "Admin123!");
        var token = (string)signIn["token"];

        // A wrong old password gets 401 with code 1001, and the password stays as it was.
        var (status, error) = await Api.SendAsync(_client, HttpMethod.Post, "/api/v1/Session/ChangePassword", new { oldPassword = "wrong", newPassword = "Changed1!" }, token);
        Assert.Equal((401, "1001"), (status, (string)error["code"]));
        Assert.Equal(200, (await Api.SendAsync(_client, HttpMethod.Post, "/api/v1/Session/ChangePassword", new { oldPassword = "Admin123!", newPassword = "Changed1!" }, token)).Status);
        Assert.Equal(200, (await Api.SignInAsync(_client, "gateway-admin-key", "admin", "Changed1!")).Status);

        // Restores the seeded password, because other tests sign in as admin with it; the result
        // of this call is not checked.
        await Api.SendAsync(_client, HttpMethod.Post, "/api/v1/Session/ChangePassword", new { oldPassword = "Changed1!", newPassword = "Admin123!" }, token);
    }

    [Fact]
    public async Task LoginLogsArePagedSortedAndClearedByKind()
    {
        var admin = await AdminAsync();
        // These sign-ins add log rows: one anonymous, and one failing attempt with an unknown key
        // whose login name sorts after the seeded ones.
        await Api.SignInAsync(_client, "gateway-dev-key", "anonymous", null, anonymous: true);
        await Api.SignInAsync(_client, "no-such-key", "zzz", "x");

        // Sorted by LoginName in descending order with one row per page, the first row is the
        // failed attempt. The total covers at least the admin, anonymous and failed sign-ins.
        var (_, byName) = await Api.SendAsync(_client, HttpMethod.Get, "/api/v1/Logs/Logins?orderBy=LoginName&descending=true&pageSize=1", token: admin);
        Assert.Equal("zzz", (string)byName["data"].Single()["loginName"]);
        Assert.True((int)byName["totalCount"] >= 3);
        // In ascending Id order, page 2 of size 1 holds the row with id 2. This test is the only
        // one in the class that clears the login log, and it does so only further down.
        var (_, secondPage) = await Api.SendAsync(_client, HttpMethod.Get, "/api/v1/Logs/Logins?orderBy=Id&descending=false&page=2&pageSize=1", token: admin);
        Assert.Equal(2, (int)secondPage["data"].Single()["id"]);
        // An unknown orderBy column gives code 1001 instead of a page.
        Assert.Equal("1001", (string)(await Api.SendAsync(_client, HttpMethod.Get, "/api/v1/Logs/Logins?orderBy=NoSuchColumn", token: admin)).Body["code"]);

        // Clearing the anonymous kind keeps the other rows, which all share one type. Clearing
        // with no kind then empties the log, so totalCount becomes 0.
        Assert.Equal(200, (await Api.SendAsync(_client, HttpMethod.Delete, "/api/v1/Logs/Logins/Anonymous", token: admin)).Status);
        var (_, left) = await Api.SendAsync(_client, HttpMethod.Get, "/api/v1/Logs/Logins?pageSize=100", token: admin);
        Assert.NotEmpty(left["data"]);
        Assert.All(left["data"], l => Assert.Equal("Jaltenia", (string)l["type"]));

        Assert.Equal(200, (await Api.SendAsync(_client, HttpMethod.Delete, "/api/v1/Logs/Logins", token: admin)).Status);
        Assert.Equal(0, (int)(await Api.SendAsync(_client, HttpMethod.Get, "/api/v1/Logs/Logins", token: admin)).Body["totalCount"]);
    }

    [Fact]
    public async Task CommandHistoryKeepsEachIdentitysOwnTenNewest()
    {
        var anonymous = (string)(await Api.SignInAsync(_client, "gateway-dev-key", "anonymous", null, anonymous: true)).Body["token"];
        for (var i = 1; i <= 12; i++)
        {
            // Every entry has the same executedAt, so the order expected below cannot come from
            // that field.
            var (status, _) = await Api.SendAsync(_client, HttpMethod.Post, "/api/v1/Loki/History", new { command = $"cmd {i}", executedAt = "2000-01-01T00:00:00Z" }, anonymous);
            Assert.Equal(200, status);
        }

        var (_, history) = await Api.SendAsync(_client, HttpMethod.Get, "/api/v1/Loki/History", token: anonymous);
        // Of twelve commands, only the ten newest are kept, newest first, from cmd 12 down to cmd
        // 3.
        Assert.Equal(Enumerable.Range(3, 10).Reverse().Select(i => $"cmd {i}"), history.Select(h => (string)h["command"]));
        // History is kept per identity, so the admin, who posted nothing, gets an empty list.
        Assert.Empty((await Api.SendAsync(_client, HttpMethod.Get, "/api/v1/Loki/History", token: await AdminAsync())).Body);
    }

    [Fact]
    public async Task DashboardShowsTheHostsFigures()
    {
        // The figures come from the host, so only ranges and the relations between them are
        // checked, not exact values.
        var (status, dashboard) = await Api.SendAsync(_client, HttpMethod.Get, "/api/v1/Dashboard", token: await AdminAsync());
        Assert.Equal(200, status);
        Assert.InRange((DateTimeOffset)dashboard["serverTime"], DateTimeOffset.Now.AddMinutes(-1), DateTimeOffset.Now.AddMinutes(1));
        Assert.InRange((double)dashboard["cpu"]["loadPercentage"], 0, 100);
        Assert.True((double)dashboard["memory"]["total"] > 0 && (double)dashboard["memory"]["used"] > 0);
        // The precision argument of 1 compares total with used plus free rounded to one decimal
        // place.
        Assert.Equal((double)dashboard["memory"]["total"], (double)dashboard["memory"]["used"] + (double)dashboard["memory"]["free"], 1);
        Assert.False(string.IsNullOrEmpty((string)dashboard["os"]));
        // At least one session is active, because the admin sign-in for this request opened one.
        Assert.True((int)dashboard["activeSessions"] >= 1);
    }

    [Fact]
    public async Task SettingsAreManagedAndAChangeTakesEffectAtOnce()
    {
        var admin = await AdminAsync();
        var (_, login) = await Api.SendAsync(_client, HttpMethod.Get, "/api/v1/Settings?category=Login", token: admin);
        // These counts are read before this test creates its own setting, which it deletes again
        // before it ends.
        Assert.Equal(2, (int)login["totalCount"]);
        Assert.Equal(7, (await Api.SendAsync(_client, HttpMethod.Get, "/api/v1/Settings/All", token: admin)).Body.Count());

        var (_, anon) = await Api.SendAsync(_client, HttpMethod.Get, "/api/v1/Settings/Key/UAC.AnonLogin.Enabled", token: admin);
        Assert.True((bool)anon["value"]);
        var id = (int)anon["id"];
        // Turning anonymous login off takes effect on the very next sign-in, which fails with code
        // 1205. The setting is then turned back on, because other tests in the class sign in
        // anonymously.
        Assert.Equal(200, (await Api.SendAsync(_client, HttpMethod.Put, "/api/v1/Settings", new { id, key = "UAC.AnonLogin.Enabled", name = "Anon", category = "Login", value = false }, admin)).Status);
        Assert.Equal("1205", (string)(await Api.SignInAsync(_client, "gateway-dev-key", "anonymous", null, anonymous: true)).Body["code"]);
        await Api.SendAsync(_client, HttpMethod.Put, "/api/v1/Settings", new { id, key = "UAC.AnonLogin.Enabled", name = "Anon", category = "Login", value = true }, admin);
        Assert.Equal(200, (await Api.SignInAsync(_client, "gateway-dev-key", "anonymous", null, anonymous: true)).Status);

        // A setting created with readOnly true returns 201. An update to it is refused with code
        // 1209 and leaves the value at 5, but the setting can still be deleted.
        var (created, readOnly) = await Api.SendAsync(_client, HttpMethod.Post, "/api/v1/Settings", new { key = "Test.ReadOnly", name = "RO", category = "Test", readOnly = true, value = 5 }, admin);
        Assert.Equal(201, created);
        var readOnlyId = (int)readOnly["id"];
        Assert.Equal("1209", (string)(await Api.SendAsync(_client, HttpMethod.Put, "/api/v1/Settings", new { id = readOnlyId, key = "Test.ReadOnly", name = "RO", category = "Test", value = 6 }, admin)).Body["code"]);
        Assert.Equal(5, (int)(await Api.SendAsync(_client, HttpMethod.Get, $"/api/v1/Settings/{readOnlyId}", token: admin)).Body["value"]);

        Assert.Equal(200, (await Api.SendAsync(_client, HttpMethod.Delete, $"/api/v1/Settings/{readOnlyId}", token: admin)).Status);
        Assert.Equal(404, (await Api.SendAsync(_client, HttpMethod.Get, $"/api/v1/Settings/{readOnlyId}", token: admin)).Status);
        // An unknown id or key gives 404, but id 0 gives a body with code 1382.
        Assert.Equal(404, (await Api.SendAsync(_client, HttpMethod.Get, "/api/v1/Settings/Key/No.Such.Key", token: admin)).Status);
        Assert.Equal("1382", (string)(await Api.SendAsync(_client, HttpMethod.Get, "/api/v1/Settings/0", token: admin)).Body["code"]);
    }
}
