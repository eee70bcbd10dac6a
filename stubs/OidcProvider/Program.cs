// Stand-in for an external OpenID Connect provider (a sign-in service that cannot be had here):
// discovery, an authorize step that asks who signs in, a token endpoint that issues a signed
// id_token and an access token, a userinfo endpoint and the key set. Everything it answers about
// the user comes from what was typed at the authorize step.
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;

var app = WebApplication.CreateBuilder(args).Build();

var clientId = app.Configuration["Client:ClientId"];
var clientSecret = app.Configuration["Client:ClientSecret"];
var key = new RsaSecurityKey(RSA.Create(2048)) { KeyId = Guid.NewGuid().ToString("N") };
var codes = new ConcurrentDictionary<string, SignIn>();
var accessTokens = new ConcurrentDictionary<string, SignIn>();

string Authority(HttpRequest request) => $"{request.Scheme}://{request.Host}";
string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
string Encode(string? value) => WebUtility.HtmlEncode(value ?? "");

app.MapGet("/.well-known/openid-configuration", (HttpRequest request) =>
{
    var authority = Authority(request);
    return Results.Json(new Dictionary<string, object>
    {
        ["issuer"] = authority,
        ["authorization_endpoint"] = authority + "/authorize",
        ["token_endpoint"] = authority + "/token",
        ["userinfo_endpoint"] = authority + "/userinfo",
        ["jwks_uri"] = authority + "/jwks",
        ["response_types_supported"] = new[] { "code" },
        ["subject_types_supported"] = new[] { "public" },
        ["id_token_signing_alg_values_supported"] = new[] { SecurityAlgorithms.RsaSha256 }
    });
});

app.MapGet("/jwks", () =>
{
    var jwk = JsonWebKeyConverter.ConvertFromRSASecurityKey(key);
    return Results.Json(new { keys = new[] { new { kty = jwk.Kty, use = "sig", alg = SecurityAlgorithms.RsaSha256, kid = jwk.Kid, n = jwk.N, e = jwk.E } } });
});

// The authorize step: a form that asks for the user and the roles to sign in with.
app.MapGet("/authorize", (HttpRequest request) =>
{
    var query = request.Query;
    if (query["client_id"] != clientId || query["response_type"] != "code" || string.IsNullOrEmpty(query["redirect_uri"]))
        return Results.BadRequest("unknown client_id, response_type other than code, or no redirect_uri");

    var hidden = string.Concat(new[] { "client_id", "redirect_uri", "state", "nonce" }
        .Select(name => $"<input type=\"hidden\" name=\"{name}\" value=\"{Encode(query[name])}\">"));
    return Results.Content($"""
        <!DOCTYPE html>
        <html><body><h1>Sign in</h1><form method="post" action="/authorize">{hidden}
        <label>User name <input name="username"></label><br>
        <label>First name <input name="given_name"></label><br>
        <label>Last name <input name="family_name"></label><br>
        <label>E-mail <input name="email"></label><br>
        <label>Roles (comma separated) <input name="roles"></label><br>
        <button type="submit">Sign in</button></form></body></html>
        """, "text/html");
});

app.MapPost("/authorize", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (form["client_id"] != clientId || string.IsNullOrEmpty(form["redirect_uri"]))
        return Results.BadRequest("unknown client_id or no redirect_uri");
    if (string.IsNullOrWhiteSpace(form["username"]))
        return Results.BadRequest("a user name is required");

    var code = NewSecret();
    codes[code] = new SignIn(form["redirect_uri"]!, form["nonce"], form["username"]!.ToString().Trim(),
        form["given_name"], form["family_name"], form["email"],
        form["roles"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    var redirect = form["redirect_uri"].ToString();
    return Results.Redirect(redirect + (redirect.Contains('?') ? "&" : "?")
        + $"code={Uri.EscapeDataString(code)}&state={Uri.EscapeDataString(form["state"].ToString())}");
});

app.MapPost("/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (form["client_id"] != clientId || form["client_secret"] != clientSecret)
        return Results.Json(new { error = "invalid_client" }, statusCode: 401);
    if (form["grant_type"] != "authorization_code" || !codes.TryRemove(form["code"].ToString(), out var signIn)
        || signIn.RedirectUri != form["redirect_uri"])
        return Results.Json(new { error = "invalid_grant" }, statusCode: 400);

    var claims = new List<Claim> { new("sub", signIn.Username), new("name", signIn.Username) };
    if (!string.IsNullOrEmpty(signIn.Nonce))
        claims.Add(new Claim("nonce", signIn.Nonce));
    var now = DateTime.UtcNow;
    var idToken = new JwtSecurityToken(Authority(request), clientId, claims, now, now.AddMinutes(5),
        new SigningCredentials(key, SecurityAlgorithms.RsaSha256));

    var accessToken = NewSecret();
    accessTokens[accessToken] = signIn;
    return Results.Json(new
    {
        id_token = new JwtSecurityTokenHandler().WriteToken(idToken),
        access_token = accessToken,
        token_type = "Bearer",
        expires_in = 300
    });
});

app.MapGet("/userinfo", (HttpRequest request) =>
{
    var authorization = request.Headers.Authorization.ToString();
    if (!authorization.StartsWith("Bearer ") || !accessTokens.TryGetValue(authorization["Bearer ".Length..], out var signIn))
        return Results.Json(new { error = "invalid_token" }, statusCode: 401);

    var claims = new Dictionary<string, object> { ["sub"] = signIn.Username, ["name"] = signIn.Username, ["role"] = signIn.Roles };
    if (!string.IsNullOrEmpty(signIn.GivenName)) claims["given_name"] = signIn.GivenName;
    if (!string.IsNullOrEmpty(signIn.FamilyName)) claims["family_name"] = signIn.FamilyName;
    if (!string.IsNullOrEmpty(signIn.Email)) claims["email"] = signIn.Email;
    return Results.Json(claims);
});

app.Run();

/// <summary>
/// What the person typed at the authorize step, kept under its code and then its access token.
/// </summary>
record SignIn(string RedirectUri, string? Nonce, string Username, string? GivenName, string? FamilyName, string? Email, string[] Roles);
