/*
 * Runs the gateway's external sign-in against a separately started OpenID Connect provider
 * program. It follows each redirect by hand: the in-memory factory client talks to the gateway,
 * and a plain HttpClient talks to the provider over the network. Redirects are switched off on
 * both, so every Location header can be read and passed along. The tests check the token and
 * permissions of the session that results, the identity and user rows written, and the answers to
 * unknown providers, codes and states.
 */
using System.Net;
using System.Web;
using JALTENIA.AuthGateway.Database.Shared.DbContexts;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace JALTENIA.AuthGateway.Tests;

/// <summary>
/// Starts the OpenID Connect stand-in on the address the seeded provider "oidc" names.
/// </summary>
public sealed class OidcProviderFixture : IAsyncLifetime
{
    private ProgramProcess _provider;

    public async Task InitializeAsync()
    {
        // The build configuration comes from the test's own output path. A base directory of
        // .../bin/Release/net10.0/ loses its trailing separator, so Parent gives Release and the
        // provider is loaded from bin/Release/net10.0.
        var assembly = Path.Combine(ProgramProcess.Root, "stubs", "OidcProvider", "bin",
            new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent!.Name, "net10.0", "OidcProvider.dll");
        _provider = await ProgramProcess.StartAsync(Path.Combine("stubs", "OidcProvider"), assembly, new Dictionary<string, string>());
    }

    public Task DisposeAsync()
    {
        // _provider stays null if InitializeAsync failed before assigning it.
        _provider?.Dispose();
        return Task.CompletedTask;
    }
}

public class ExternalAuthenticationTests : IClassFixture<GatewayFactory>, IClassFixture<OidcProviderFixture>
{
    private readonly GatewayFactory _factory;
    private readonly HttpClient _client;
    /// <summary>
    /// The provider is a real process on a local port, which the factory client cannot reach.
    /// </summary>
    private readonly HttpClient _browser = new(new HttpClientHandler { AllowAutoRedirect = false });

    public ExternalAuthenticationTests(GatewayFactory factory, OidcProviderFixture provider)
    {
        _factory = factory;
        _client = factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
    }

    private static string Login(string provider, string returnUrl = "http://127.0.0.1:5999/back") =>
        $"/api/v1/ExternalAuthentication/Login?serviceKey=gateway-dev-key&provider={provider}&returnUrl={returnUrl}";

    /// <summary>
    /// Walks the redirects as a browser would, typing the user in at the provider's form, and
    /// returns the query of the final redirect to the return URL.
    /// </summary>
    private async Task<System.Collections.Specialized.NameValueCollection> SignInAsync(string username, string roles)
    {
        var toProvider = (await _client.GetAsync(Login("oidc"))).Headers.Location!;
        Assert.StartsWith("http://127.0.0.1:5090/authorize", toProvider.ToString());
        // The provider's form must get back the same client_id, redirect_uri, state and nonce that
        // the gateway sent.
        var authorize = HttpUtility.ParseQueryString(toProvider.Query);

        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = authorize["client_id"], ["redirect_uri"] = authorize["redirect_uri"],
            ["state"] = authorize["state"], ["nonce"] = authorize["nonce"],
            ["username"] = username, ["given_name"] = "Jan", ["family_name"] = "Novák", ["roles"] = roles
        });
        var toCallback = (await _browser.PostAsync("http://127.0.0.1:5090/authorize", form)).Headers.Location!;

        // Only the path and query are passed on, because the factory client reaches the gateway in
        // memory.
        var back = (await _client.GetAsync(toCallback.PathAndQuery)).Headers.Location!;
        Assert.StartsWith("http://127.0.0.1:5999/back", back.ToString());
        return HttpUtility.ParseQueryString(back.Query);
    }

    [Fact]
    public async Task SignInThroughTheProviderCreatesTheIdentityAndASessionWithKeyAndGroupPermissions()
    {
        var result = await SignInAsync("jnovak", "def_user");
        Assert.Equal("True", result["success"]);

        var (status, permissions) = await Api.SendAsync(_client, HttpMethod.Get, "/api/v1/Session/Permissions", token: result["token"]);
        Assert.Equal(200, status);
        Assert.Equal(new[] { "UAC.Config.Check", "UAC.Config.Download", "UAC.Identity.Self.ChangePassword", "UAC.Identity.Self.ChangeProfile" },
            permissions.Select(p => (string)p["name"]).OrderBy(x => x));

        // A second sign-in with no roles still succeeds. It reuses the identity, so there is one
        // identity with one user mapping and one external login, and two sessions.
        Assert.Equal("True", (await SignInAsync("jnovak", ""))["success"]);

        using var scope = _factory.Services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<UacDbContext>();
        var identity = await context.Identities.Include(x => x.UserMappings).ThenInclude(x => x.User).Include(x => x.ExternalLogins)
            .SingleAsync(x => x.Name == "oidc.jnovak");
        Assert.Equal(("Jan", "Novák"), (identity.UserMappings.Single().User.FirstName, identity.UserMappings.Single().User.LastName));
        Assert.Single(identity.ExternalLogins);
        Assert.Equal(2, await context.Sessions.CountAsync(x => x.IdentityId == identity.Id));
    }

    [Fact]
    public async Task UnknownProviderAndForeignStateAreRefused()
    {
        // With a relative return URL the Location is a relative Uri. Its Query property throws for
        // such a Uri, so the query is split off the original string.
        var back = HttpUtility.ParseQueryString((await _client.GetAsync(Login("nope", "/back"))).Headers.Location!.OriginalString.Split('?')[1]);
        Assert.Equal("False", back["success"]);
        Assert.Contains("1102", back["error"]);

        // A refused login goes back only to an address of the gateway itself; elsewhere it answers the error.
        var (refusedStatus, refused) = await Api.SendAsync(_client, HttpMethod.Get, Login("nope"));
        // An absolute return URL that is not the gateway's own gets no redirect, and the error
        // comes back as a 400 answer.
        Assert.Equal((400, "1102"), (refusedStatus, (string)refused["code"]));

        // A code the provider does not know ends in the request's own error, not the generic one.
        var state = HttpUtility.ParseQueryString((await _client.GetAsync(Login("oidc"))).Headers.Location!.Query)["state"];
        var unknownCode = HttpUtility.ParseQueryString((await _client.GetAsync($"/api/v1/ExternalAuthentication/Callback?code=unknown&state={state}")).Headers.Location!.Query);
        Assert.Contains("1104", unknownCode["error"]);

        // A state the gateway never issued gives a 400 with 1104, not a redirect.
        var (status, body) = await Api.SendAsync(_client, HttpMethod.Get, "/api/v1/ExternalAuthentication/Callback?code=x&state=not-a-request");
        Assert.Equal((int)HttpStatusCode.BadRequest, status);
        Assert.Equal("1104", (string)body["code"]);
    }
}
