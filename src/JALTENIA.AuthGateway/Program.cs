using JALTENIA.AuthGateway.BusinessLogic.Extensions;
using JALTENIA.AuthGateway.BusinessLogic.ProjectImporter.Extensions;
using JALTENIA.AuthGateway.BusinessLogic.Services;
using JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces;
using JALTENIA.AuthGateway.Database.Configuration;
using JALTENIA.AuthGateway.Database.Configuration.Database;
using JALTENIA.AuthGateway.Database.Configuration.Seed;
using JALTENIA.AuthGateway.Database.Configuration.SqlServer;
using JALTENIA.AuthGateway.Database.Helpers;
using JALTENIA.AuthGateway.Database.Shared.DbContexts;
using JALTENIA.AuthGateway.Interfaces;
using JALTENIA.AuthGateway.Services;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;

// Program arguments: /seed migrates and seeds the databases; /recover USER PASSWORD sets the
// password of the project-less login USER (creating it when missing) before the start.
var builder = WebApplication.CreateBuilder(args);

var connectionStrings = builder.Configuration.GetSection("ConnectionStrings").Get<ConnectionStringsConfiguration>() ?? new();
var databaseProvider = builder.Configuration.GetSection(nameof(DatabaseProviderConfiguration)).Get<DatabaseProviderConfiguration>() ?? new();
var databaseMigrations = builder.Configuration.GetSection(nameof(DatabaseMigrationsConfiguration)).Get<DatabaseMigrationsConfiguration>() ?? new();
databaseMigrations.SetMigrationsAssemblies(MigrationAssemblyConfiguration.GetMigrationAssemblyByProvider(databaseProvider));
var seedConfiguration = builder.Configuration.GetSection(nameof(SeedConfiguration)).Get<SeedConfiguration>() ?? new();
builder.Services.AddSingleton(builder.Configuration.GetSection(nameof(SeedData)).Get<SeedData>() ?? new());

builder.Services.RegisterSqlServerDbContexts<UacDbContext, LogDbContext>(connectionStrings, databaseMigrations);
builder.Services.AddAuthGatewayServices<UacDbContext, LogDbContext>();
builder.Services.AddProjectImporterServices();
builder.Services.AddTransient<ITokenBuilder, TokenBuilder>();

// One key signs and validates the tokens for the life of the process.
var jwtService = new JwtService();
builder.Services.AddSingleton<IJwtService>(jwtService);

builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(options =>
{
    // Claims keep the names they are written with ("sid", "sub").
    options.MapInboundClaims = false;
    options.TokenValidationParameters = new TokenValidationParameters
    {
        ValidateIssuer = false,
        ValidAudience = "JALTENIA",
        // Tokens carry no expiry: the session's ValidTo decides how long they are good.
        RequireExpirationTime = false,
        IssuerSigningKeyResolver = (_, _, _, _) => [jwtService.GetCurrentSigningCredentials().GetAwaiter().GetResult().Key]
    };
});

builder.Services.AddControllers().AddNewtonsoftJson(options =>
    options.SerializerSettings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore);

var app = builder.Build();

app.UseAuthentication();
app.MapControllers();

await DbMigrationsHelpers.ApplyDbMigrationsWithDataSeedAsync<UacDbContext, LogDbContext>(app, args.Contains("/seed"), seedConfiguration, databaseMigrations);

var recover = Array.IndexOf(args, "/recover");
if (recover >= 0 && recover + 2 < args.Length)
{
    await DbMigrationsHelpers.ApplyPasswordRecoveryAsync<UacDbContext>(app, args[recover + 1], args[recover + 2]);
}

app.Run();
