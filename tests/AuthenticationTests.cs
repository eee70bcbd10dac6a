/*
 * Exercises password and anonymous sign-in, verify, renew and sign-out, and the login-page lists
 * through the shared Api helpers. Each test then checks the status and code of the answer, or the
 * login rows read straight from the log database. Every test of a class shares that class's
 * GatewayFactory instance. The tests that change sign-in state have their own class and their own
 * instance.
 */
using JALTENIA.AuthGateway.Database.Shared.DbContexts;
using JALTENIA.AuthGateway.Database.Shared.Entities.Logs;
using JALTENIA.AuthGateway.Database.Shared.Enumerations;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace JALTENIA.AuthGateway.Tests;

public class AuthenticationTests : IClassFixture<GatewayFactory>
{
    private readonly GatewayFactory _factory;
    private readonly HttpClient _client;

    public AuthenticationTests(GatewayFactory factory)
    {
        _factory = factory;
        _client = factory.CreateClient();
    }

    /// <summary>
    /// Resolves the log context inside a fresh scope and reads every login row, so the Contains
    /// checks below also match rows written by other tests on the same fixture.
    /// </summary>
    private async Task<List<LoginLog>> LogsAsync()
    {
        using var scope = _factory.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<LogDbContext>().Logins.AsNoTracking().ToListAsync();
    }

    [Fact]
    public async Task SignInGivesATokenWhoseSessionHoldsWhatKeyAndGroupsGrant()
    {
        var (status, body) = await Api.SignInAsync(_client, "gateway-dev-key", "user", "User123!");
        Assert.Equal(200, status);
        Assert.NotNull((string)body["session"]["id"]);

        var (_, permissions) = await Api.SendAsync(_client, HttpMethod.Get, "/api/v1/Session/Permissions", token: (string)body["token"]);
        // The expected names are already in sorted order, so the check holds whatever order the
        // route returns. A fifth permission would also fail it.
        Assert.Equal(new[] { "UAC.Config.Check", "UAC.Config.Download", "UAC.Identity.Self.ChangePassword", "UAC.Identity.Self.ChangeProfile" },
            permissions.Select(p => (string)p["name"]).OrderBy(x => x));

        // The admin's token, from the admin key, passes the Identity route that refuses the plain
        // user's token further down.
        var admin = await Api.TokenAsync(_client, "gateway-admin-key", "admin", "Admin123!");
        Assert.Equal(200, (await Api.SendAsync(_client, HttpMethod.Get, "/api/v1/Identity", token: admin)).Status);

        Assert.Contains(await LogsAsync(), l => l.LoginName == "user" && l.Status == LogLoginStatus.Success && l.ProjectName == "Gateway");
    }

    [Fact]
    public async Task SignInMistakesAnswerTheirCodesAndAreLogged()
    {
        // Each call breaks one input and expects its own code: an empty password, an unknown key,
        // a disabled key, an unknown login, and the user under the admin key. The last call sends
        // an empty string, which Api.SendAsync posts as a JSON request with no body.
        Assert.Equal("1301", (string)(await Api.SignInAsync(_client, "gateway-dev-key", "user", "")).Body["code"]);
        Assert.Equal("1202", (string)(await Api.SignInAsync(_client, "no-such-key", "user", "User123!")).Body["code"]);
        Assert.Equal("1201", (string)(await Api.SignInAsync(_client, "gateway-disabled-key", "user", "User123!")).Body["code"]);
        Assert.Equal("1203", (string)(await Api.SignInAsync(_client, "gateway-dev-key", "nobody", "x")).Body["code"]);
        Assert.Equal("1302", (string)(await Api.SignInAsync(_client, "gateway-admin-key", "user", "User123!")).Body["code"]);
        Assert.Equal("1380", (string)(await Api.SendAsync(_client, HttpMethod.Post, "/api/v1/Authentication", "")).Body["code"]);

        // Five failure statuses are looked for, and no status is asserted for the empty-body
        // request.
        var logs = await LogsAsync();
        Assert.Contains(logs, l => l.Status == LogLoginStatus.FailureEmptyUserOrPassword);
        Assert.Contains(logs, l => l.Status == LogLoginStatus.FailureInvalidServiceKey && l.ServiceKeyName == "no-such-key");
        Assert.Contains(logs, l => l.Status == LogLoginStatus.FailureServiceKeyDisabled);
        Assert.Contains(logs, l => l.Status == LogLoginStatus.FailureUserNotFound && l.LoginName == "nobody");
        Assert.Contains(logs, l => l.Status == LogLoginStatus.FailureInvalidProject);
    }

    [Fact]
    public async Task AnonymousSignInOpensASessionOnlyForTheAnonymousIdentity()
    {
        // The null password is still sent, as a JSON null property.
        var (status, body) = await Api.SignInAsync(_client, "gateway-dev-key", "anonymous", null, anonymous: true);
        Assert.Equal(200, status);
        Assert.Equal(200, (await Api.SendAsync(_client, HttpMethod.Get, "/api/v1/Authentication/Verify", token: (string)body["token"])).Status);
        Assert.Contains(await LogsAsync(), l => l.LoginName == "anonymous" && l.Type == LoginLog.LoginMethods.Anonymous && l.Status == LogLoginStatus.Success);

        // An identity that is not anonymous cannot sign in this way, nor the anonymous one normally.
        Assert.Equal("1105", (string)(await Api.SignInAsync(_client, "gateway-dev-key", "user", null, anonymous: true)).Body["code"]);
        Assert.Equal("1105", (string)(await Api.SignInAsync(_client, "gateway-dev-key", "anonymous", "anonymous")).Body["code"]);
    }

    [Fact]
    public async Task VerifyRenewAndSignOutWorkOnTheCallersOwnSession()
    {
        var token = await Api.TokenAsync(_client, "gateway-dev-key", "user", "User123!");

        var (status, verified) = await Api.SendAsync(_client, HttpMethod.Get, "/api/v1/Authentication/Verify", token: token);
        Assert.Equal(200, status);
        // Newtonsoft returns a JSON null as a JValue, so this passes only when sessionInternal is
        // absent from the answer.
        Assert.Null(verified["sessionInternal"]);

        var (_, renewed) = await Api.SendAsync(_client, HttpMethod.Post, "/api/v1/Authentication/Renew", token: token);
        // The new validTo must fall 479 to 481 minutes from now, which is eight hours with one
        // minute of slack each side.
        Assert.InRange((DateTimeOffset)renewed["validTo"] - DateTimeOffset.Now, TimeSpan.FromMinutes(479), TimeSpan.FromMinutes(481));

        // After sign-out the same token gives 1207. A missing token, or one with a character
        // appended, gives 1206.
        Assert.Equal(200, (await Api.SendAsync(_client, HttpMethod.Delete, "/api/v1/Authentication", token: token)).Status);
        Assert.Equal("1207", (string)(await Api.SendAsync(_client, HttpMethod.Get, "/api/v1/Authentication/Verify", token: token)).Body["code"]);
        Assert.Equal("1206", (string)(await Api.SendAsync(_client, HttpMethod.Get, "/api/v1/Authentication/Verify")).Body["code"]);
        Assert.Equal("1206", (string)(await Api.SendAsync(_client, HttpMethod.Get, "/api/v1/Authentication/Verify", token: token + "x")).Body["code"]);
    }

    [Fact]
    public async Task LoginPageListsShowProjectsWithKeysAndProvidersWithoutSecrets()
    {
        var (_, projects) = await Api.SendAsync(_client, HttpMethod.Get, "/api/v1/Authentication/Projects");
        var gateway = projects.Single(p => (string)p["name"] == "Gateway");
        Assert.Contains("gateway-dev-key", gateway["serviceKeys"].Select(k => (string)k["key"]));

        var (_, providers) = await Api.SendAsync(_client, HttpMethod.Get, "/api/v1/Authentication/ExternalProviders");
        var oidc = providers.Single(p => (string)p["key"] == "oidc");
        // As with sessionInternal, these pass only when the properties are left out entirely.
        Assert.Null(oidc["clientId"]);
        Assert.Null(oidc["clientSecret"]);
    }

    [Fact]
    public async Task RouteNamingAPermissionRefusesASessionWithoutIt()
    {
        // The token itself is valid, yet the route still answers 401 with 1209.
        var token = await Api.TokenAsync(_client, "gateway-dev-key", "user", "User123!");
        var (status, body) = await Api.SendAsync(_client, HttpMethod.Get, "/api/v1/Identity", token: token);
        Assert.Equal(401, status);
        Assert.Equal("1209", (string)body["code"]);
    }
}

public class SignInStateTests : IClassFixture<GatewayFactory>
{
    private readonly GatewayFactory _factory;
    private readonly HttpClient _client;

    public SignInStateTests(GatewayFactory factory)
    {
        _factory = factory;
        _client = factory.CreateClient();
    }

    [Fact]
    public async Task SwitchedOffLoginSettingRefusesSignIn()
    {
        // The same tracked entity is set back in finally, so the other tests of this class are not
        // refused even when the assertion fails.
        using var scope = _factory.Services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<UacDbContext>();
        var setting = await context.Settings.SingleAsync(x => x.Key == "UAC.Login.Enabled");
        setting.Value = false;
        await context.SaveChangesAsync();
        try
        {
            Assert.Equal("1205", (string)(await Api.SignInAsync(_client, "gateway-admin-key", "admin", "Admin123!")).Body["code"]);
        }
        finally
        {
            setting.Value = true;
            await context.SaveChangesAsync();
        }
    }

    [Fact]
    public async Task RecoverArgumentSetsAPasswordThatSignsIn()
    {
        // The double underscore is the environment form of the configuration separator, so the
        // separate process reads both connection strings as the factory's database.
        var environment = new Dictionary<string, string>
        {
            ["ConnectionStrings__UacDbConnection"] = _factory.ConnectionString,
            ["ConnectionStrings__LogDbConnection"] = _factory.ConnectionString
        };
        // Port 0 lets the system pick a free port. The checks below rely on /recover having set
        // the password before the using block disposes the process.
        using (await ProgramProcess.StartAsync("src/JALTENIA.AuthGateway", typeof(Program).Assembly.Location, environment,
                   "--urls", "http://127.0.0.1:0", "/recover", "admin", "Recovered1!"))
        {
        }

        Assert.Equal("1203", (string)(await Api.SignInAsync(_client, "gateway-admin-key", "admin", "Admin123!")).Body["code"]);
        Assert.Equal(200, (await Api.SignInAsync(_client, "gateway-admin-key", "admin", "Recovered1!")).Status);
    }

    [Fact]
    public async Task MaxFailedAttemptsLockTheLoginEvenForTheRightPassword()
    {
        // Five wrong passwords each give 1203. The sixth attempt, with the right password, gets
        // 1208.
        for (var i = 0; i < 5; i++)
            Assert.Equal("1203", (string)(await Api.SignInAsync(_client, "gateway-dev-key", "user", "wrong")).Body["code"]);

        Assert.Equal("1208", (string)(await Api.SignInAsync(_client, "gateway-dev-key", "user", "User123!")).Body["code"]);
    }
}
