using System.Net;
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
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, bytes.Take(4));

        var identities = await client.GetAsync("/api/v1/Identity");
        Assert.Equal(HttpStatusCode.Unauthorized, identities.StatusCode);
        Assert.Equal("1206", (string)JObject.Parse(await identities.Content.ReadAsStringAsync())["code"]);
    }
}
