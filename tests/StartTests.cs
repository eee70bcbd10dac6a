/*
 * Checks the gateway from outside. One test reads the photo endpoint and makes a call without a
 * token. The other test runs the built program a second time, as a separate process with seed
 * overrides against the same database, and then inspects what it stored. This class has its own
 * GatewayFactory fixture, whose connection string names its own freshly created database.
 */
using System.Net;
using JALTENIA.AuthGateway.Database.Shared.DbContexts;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JALTENIA.AuthGateway.Tests;

public class StartTests : IClassFixture<GatewayFactory>
{
    private readonly GatewayFactory _factory;

    public StartTests(GatewayFactory factory)
    {
        _factory = factory;
    }

    [Fact]
    public async Task StartedProgramServesThePlaceholderPhotoAndRefusesCallsWithoutToken()
    {
        var client = _factory.CreateClient();

        var photo = await client.GetAsync($"/api/v1/Session/Photo/{Guid.NewGuid()}");
        Assert.Equal(HttpStatusCode.OK, photo.StatusCode);
        Assert.Equal("image/png", photo.Content.Headers.ContentType?.MediaType);
        var bytes = await photo.Content.ReadAsByteArrayAsync();
        // The first four bytes are the PNG file signature, so the placeholder is a real image and
        // not only labelled as one.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, bytes.Take(4));

        var identities = await client.GetAsync("/api/v1/Identity");
        Assert.Equal(HttpStatusCode.Unauthorized, identities.StatusCode);
        // Without a token the call gets 401 and a body with code 1206.
        Assert.Equal("1206", (string)JObject.Parse(await identities.Content.ReadAsStringAsync())["code"]);
    }

    [Fact]
    public async Task ReseedingGoesPastAUserThatCannotBeSavedAndGrantsTheLoginsOwnIdentity()
    {
        var client = _factory.CreateClient();
        var admin = await Api.TokenAsync(client, "gateway-admin-key", "admin", "Admin123!");
        Guid project;
        using (var scope = _factory.Services.CreateScope())
            project = (await scope.ServiceProvider.GetRequiredService<UacDbContext>().Projects.SingleAsync(x => x.Name == "Gateway")).Id;
        // Creates an identity with a login named admin in the Gateway project, the same name and
        // project as seed user 5 below.
        var id = (string)(await Api.SendAsync(client, HttpMethod.Post, "/api/v1/Identity", new { name = "admin.gateway" }, admin)).Body["id"];
        await Api.SendAsync(client, HttpMethod.Post, $"/api/v1/Identity/{id}/Logins", new { identityId = id, login = new { name = "admin", password = "AdminGw0!", projectId = project } }, admin);

        // A project-less "user" cannot be saved, as its identity name is taken; the users after it are.
        var environment = new Dictionary<string, string>
        {
            ["ConnectionStrings__UacDbConnection"] = _factory.ConnectionString,
            ["ConnectionStrings__LogDbConnection"] = _factory.ConnectionString,
            ["SeedData__Users__3__Username"] = "user", ["SeedData__Users__3__Password"] = "Other123!",
            ["SeedData__Users__4__Username"] = "after", ["SeedData__Users__4__Password"] = "After123!", ["SeedData__Users__4__ProjectName"] = "Gateway",
            ["SeedData__Users__5__Username"] = "admin", ["SeedData__Users__5__Password"] = "AdminGw1!", ["SeedData__Users__5__ProjectName"] = "Gateway",
            ["SeedData__Users__5__GiveAllPermissions"] = "true"
        };
        // Double underscores in environment keys stand for configuration nesting, so
        // SeedData__Users__3 overrides entry 3 of the seed user list, and port 0 lets the OS
        // choose a free port. The empty block ends the process as soon as it reports it has
        // started, so the checks below rely on seeding being done by then.
        using (await ProgramProcess.StartAsync("src/JALTENIA.AuthGateway", typeof(Program).Assembly.Location, environment,
                   "--urls", "http://127.0.0.1:0", "/seed"))
        {
        }

        Assert.Equal(200, (await Api.SignInAsync(client, "gateway-dev-key", "after", "After123!")).Status);
        using (var scope = _factory.Services.CreateScope())
        {
            var context = scope.ServiceProvider.GetRequiredService<UacDbContext>();
            // GiveAllPermissions gave the identity that owns the matching login one permission set
            // per permission, and gave the identity named admin none that is tied to a project.
            Assert.Equal(await context.Permissions.CountAsync(), await context.PermissionSets.CountAsync(x => x.AcceptorId == Guid.Parse(id)));
            var system = await context.Identities.Where(x => x.Name == "admin").Select(x => x.Id).SingleAsync();
            Assert.False(await context.PermissionSets.AnyAsync(x => x.AcceptorId == system && x.ProjectId != null));
        }
    }
}
