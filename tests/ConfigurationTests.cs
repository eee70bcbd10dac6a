/*
 * Drives configuration templates and project configs through the gateway's routes with an admin
 * token, and checks what a plain user's token may reach. Templates are created, listed, updated,
 * deleted and rendered with session values. The project id comes straight from the database,
 * because the routes take it as a Guid. One test ages a session directly in the database to show
 * that an expired session can no longer write or clear a project config.
 */
using JALTENIA.AuthGateway.Database.Shared.DbContexts;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JALTENIA.AuthGateway.Tests;

public class ConfigurationTests : IClassFixture<GatewayFactory>
{
    private readonly GatewayFactory _factory;
    private readonly HttpClient _client;

    public ConfigurationTests(GatewayFactory factory)
    {
        _factory = factory;
        _client = factory.CreateClient();
    }

    /// <summary>
    /// Opens its own scope on each call, and fails if there is not exactly one project named
    /// Gateway.
    /// </summary>
    private async Task<Guid> ProjectIdAsync()
    {
        using var scope = _factory.Services.CreateScope();
        return (await scope.ServiceProvider.GetRequiredService<UacDbContext>().Projects.SingleAsync(x => x.Name == "Gateway")).Id;
    }

    /// <summary>
    /// Posts the template under the Gateway project. Callers that ignore the result assume the
    /// creation succeeded.
    /// </summary>
    private async Task<(int Status, JToken Body)> CreateTemplateAsync(string admin, string filename, string content)
    {
        return await Api.SendAsync(_client, HttpMethod.Post, "/api/v1/Configuration",
            new { projectId = await ProjectIdAsync(), filename, content }, admin);
    }

    [Fact]
    public async Task TemplatesAreCreatedListedReadUpdatedAndDeleted()
    {
        var admin = await Api.TokenAsync(_client, "gateway-admin-key", "admin", "Admin123!");

        var (status, created) = await CreateTemplateAsync(admin, "crud.json", "{ \"a\": 1 }");
        Assert.Equal(201, status);
        var id = (string)created["id"];

        // Without include=Content the list entries would not carry the content this check
        // compares.
        var (_, list) = await Api.SendAsync(_client, HttpMethod.Get, "/api/v1/Configuration?include=Content", token: admin);
        Assert.Contains(list["data"], t => (string)t["filename"] == "crud.json" && (string)t["content"] == "{ \"a\": 1 }");

        // The update sends the whole template, id included, and answers 204 with no body.
        Assert.Equal(204, (await Api.SendAsync(_client, HttpMethod.Put, "/api/v1/Configuration",
            new { id, projectId = await ProjectIdAsync(), filename = "crud.json", content = "{ \"a\": 2 }" }, admin)).Status);
        Assert.Equal("{ \"a\": 2 }", (string)(await Api.SendAsync(_client, HttpMethod.Get, $"/api/v1/Configuration/{id}", token: admin)).Body["content"]);

        // A deleted id gives a 404 status. Guid.Empty, checked below, is matched on the code 1304
        // instead.
        Assert.Equal(204, (await Api.SendAsync(_client, HttpMethod.Delete, $"/api/v1/Configuration/{id}", token: admin)).Status);
        Assert.Equal(404, (await Api.SendAsync(_client, HttpMethod.Get, $"/api/v1/Configuration/{id}", token: admin)).Status);

        // A body with neither projectId nor filename is refused with 1306.
        Assert.Equal("1306", (string)(await Api.SendAsync(_client, HttpMethod.Post, "/api/v1/Configuration", new { content = "x" }, admin)).Body["code"]);
        // Creating a template takes the same permission as changing one.
        var (userStatus, userBody) = await CreateTemplateAsync(await Api.TokenAsync(_client, "gateway-dev-key", "user", "User123!"), "by-user.json", "{}");
        Assert.Equal((401, "1209"), (userStatus, (string)userBody["code"]));
        Assert.Equal("1304", (string)(await Api.SendAsync(_client, HttpMethod.Get, $"/api/v1/Configuration/{Guid.Empty}", token: admin)).Body["code"]);
    }

    [Fact]
    public async Task TemplateRendersWithTheValuesOfOwnOrAnotherSession()
    {
        var admin = await Api.TokenAsync(_client, "gateway-admin-key", "admin", "Admin123!");
        // Each double-brace name is replaced with the value of the session that downloads the
        // template.
        await CreateTemplateAsync(admin, "app.json", "{ \"session\": \"{{Session.Id}}\", \"user\": \"{{Identity.Name}}\", \"project\": \"{{Project.Name}}\" }");

        var (_, signIn) = await Api.SignInAsync(_client, "gateway-dev-key", "user", "User123!");
        var sessionId = (string)signIn["session"]["id"];
        // In an interpolated string a doubled brace is a literal brace. For a session id s,
        // expected reads { "session": "s", "user": "user", "project": "Gateway" }.
        var expected = $"{{ \"session\": \"{sessionId}\", \"user\": \"user\", \"project\": \"Gateway\" }}";

        var (status, own) = await Api.SendAsync(_client, HttpMethod.Get, "/api/v1/Configuration/Download/app.json", token: (string)signIn["token"]);
        Assert.Equal(200, status);
        // The cast to string works only on a JSON value, so the route must answer the rendered
        // text as a JSON string, not as the object it describes.
        Assert.Equal(expected, (string)own);

        // The admin names the user's session in the path and gets the user's values, not its own.
        var (_, foreign) = await Api.SendAsync(_client, HttpMethod.Get, $"/api/v1/Configuration/Download/{sessionId}/app.json", token: admin);
        Assert.Equal(expected, (string)foreign);
    }

    [Fact]
    public async Task EmptyBrokenOrUnknownTemplatesAreNotRendered()
    {
        var admin = await Api.TokenAsync(_client, "gateway-admin-key", "admin", "Admin123!");
        await CreateTemplateAsync(admin, "empty.json", "");
        await CreateTemplateAsync(admin, "unknown-name.json", "{{Session.Nothing}}");
        await CreateTemplateAsync(admin, "unclosed.json", "{ \"a\": \"{{Session.Id\" }");
        var user = await Api.TokenAsync(_client, "gateway-dev-key", "user", "User123!");

        // Empty content gives 1601. An unknown name and an unclosed placeholder both give 1602. A
        // missing file gives a 404 status.
        Assert.Equal("1601", (string)(await Api.SendAsync(_client, HttpMethod.Get, "/api/v1/Configuration/Download/empty.json", token: user)).Body["code"]);
        Assert.Equal("1602", (string)(await Api.SendAsync(_client, HttpMethod.Get, "/api/v1/Configuration/Download/unknown-name.json", token: user)).Body["code"]);
        Assert.Equal("1602", (string)(await Api.SendAsync(_client, HttpMethod.Get, "/api/v1/Configuration/Download/unclosed.json", token: user)).Body["code"]);
        Assert.Equal(404, (await Api.SendAsync(_client, HttpMethod.Get, "/api/v1/Configuration/Download/none.json", token: user)).Status);
    }

    [Fact]
    public async Task ProjectConfigIsUploadedReadListedAsAvailableAndCleared()
    {
        var admin = await Api.TokenAsync(_client, "gateway-admin-key", "admin", "Admin123!");
        var project = await ProjectIdAsync();
        await CreateTemplateAsync(admin, "listed.json", "{}");

        // The upload is built by hand because Api.SendAsync only sends JSON. The file goes in the
        // form field named file.
        async Task<int> UploadAsync(string token)
        {
            var upload = new MultipartFormDataContent { { new StringContent("{ \"server\": \"gw\" }"), "file", "config.json" } };
            var request = new HttpRequestMessage(HttpMethod.Post, $"/api/v1/Project/{project}/Config") { Content = upload };
            request.Headers.Authorization = new("Bearer", token);
            return (int)(await _client.SendAsync(request)).StatusCode;
        }
        Assert.Equal(200, await UploadAsync(admin));

        var (_, config) = await Api.SendAsync(_client, HttpMethod.Get, $"/api/v1/Project/{project}/Config", token: admin);
        Assert.Equal("gw", (string)config["server"]);

        var user = await Api.TokenAsync(_client, "gateway-dev-key", "user", "User123!");
        var (_, available) = await Api.SendAsync(_client, HttpMethod.Get, "/api/v1/Configuration/Available", token: user);
        // One entry of type 0 carries the project id, and one of type 1 carries the template just
        // created.
        Assert.Contains(available, e => (int)e["entryType"] == 0 && (string)e["fileGuid"] == project.ToString());
        Assert.Contains(available, e => (int)e["entryType"] == 1 && (string)e["fileName"] == "listed.json");

        // A session that has expired keeps its permissions but neither writes nor clears the config.
        var (_, expired) = await Api.SignInAsync(_client, "gateway-admin-key", "admin", "Admin123!");
        using (var scope = _factory.Services.CreateScope())
        {
            var context = scope.ServiceProvider.GetRequiredService<UacDbContext>();
            var session = await context.Sessions.SingleAsync(x => x.Id == Guid.Parse((string)expired["session"]["id"]));
            // Moving ValidTo a minute into the past expires the session without waiting for it.
            session.ValidTo = DateTimeOffset.Now.AddMinutes(-1);
            await context.SaveChangesAsync();
        }
        // The upload and the clear are both refused, and the config read back is unchanged.
        Assert.Equal(401, await UploadAsync((string)expired["token"]));
        Assert.Equal("1207", (string)(await Api.SendAsync(_client, HttpMethod.Delete, $"/api/v1/Project/{project}/Config", token: (string)expired["token"])).Body["code"]);
        Assert.Equal("gw", (string)(await Api.SendAsync(_client, HttpMethod.Get, $"/api/v1/Project/{project}/Config", token: admin)).Body["server"]);

        // Only the live admin session clears the config, after which reading it gives 404.
        Assert.Equal(200, (await Api.SendAsync(_client, HttpMethod.Delete, $"/api/v1/Project/{project}/Config", token: admin)).Status);
        Assert.Equal(404, (await Api.SendAsync(_client, HttpMethod.Get, $"/api/v1/Project/{project}/Config", token: admin)).Status);
    }
}
