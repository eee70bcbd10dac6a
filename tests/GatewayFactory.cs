using JALTENIA.AuthGateway.Database.Shared.DbContexts;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace JALTENIA.AuthGateway.Tests;

/// <summary>
/// Starts the real Program against a fresh PostgreSQL database (the SQL Server stand-in), which
/// the program migrates and seeds from its own appsettings.json; the database is dropped after.
/// AUTHGATEWAY_TEST_DB names the server (default: the role .ci/run creates on 127.0.0.1).
/// </summary>
public class GatewayFactory : WebApplicationFactory<Program>
{
    public string ConnectionString { get; } =
        (Environment.GetEnvironmentVariable("AUTHGATEWAY_TEST_DB") ?? "Host=127.0.0.1;Username=authgateway;Password=authgateway")
        + ";Database=authgateway_test_" + Guid.NewGuid().ToString("N");

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:UacDbConnection", ConnectionString);
        builder.UseSetting("ConnectionStrings:LogDbConnection", ConnectionString);
        builder.UseSetting("DatabaseMigrationsConfiguration:ApplyDatabaseMigrations", "true");
        builder.UseSetting("SeedConfiguration:ApplySeed", "true");
    }

    public override async ValueTask DisposeAsync()
    {
        using (var scope = Services.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<UacDbContext>().Database.EnsureDeletedAsync();
        }
        await base.DisposeAsync();
    }
}
