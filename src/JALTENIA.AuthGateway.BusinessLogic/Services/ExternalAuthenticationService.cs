/*
 * Runs a two-step external sign-in. AuthenticateAsync checks a service key and a provider, stores
 * a pending login request and returns the provider's authorize URL. AuthenticateCallbackAsync
 * takes the returned code and state, redeems the code for tokens and turns the verified subject
 * into a local identity, permissions, a session and a token. The login request row is the state
 * shared between the two calls: its Id goes to the provider as both state and nonce and comes back
 * to find and check the request. Both steps fetch the discovery document afresh and, when login
 * audit logging is on, write login log entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web;
using Duende.IdentityModel.Client;
using JALTENIA.AuthGateway.BusinessLogic.Resources.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;
using JALTENIA.AuthGateway.Database.Repositories.Interfaces;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC.External;
using JALTENIA.AuthGateway.Database.Shared.Entities.Logs;
using JALTENIA.AuthGateway.Database.Shared.Enumerations;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.IdentityModel.Tokens;

namespace JALTENIA.AuthGateway.BusinessLogic.Services
{
    /// <summary>
    /// Has no access modifier, so it is internal to its assembly and is reached through
    /// IExternalAuthenticationService.
    /// </summary>
    class ExternalAuthenticationService : IExternalAuthenticationService
    {
        private readonly IExternalProviderRepository _externalProviderRepository;
        private readonly IAuthenticationServiceResources _resources;
        private readonly IServiceKeyRepository _serviceKeyRepository;
        private readonly IIdentityRepository _identityRepository;
        private readonly IPermissionRepository _permissionRepository;
        private readonly ISessionRepository _sessionRepository;
        private readonly ITokenBuilder _tokenBuilder;
        /// <summary>
        /// Supplies the login audit flag, which is read again before each login log write.
        /// </summary>
        private readonly ISettingsHelper _settings;
        private readonly ILogRepository _logRepository;

        public ExternalAuthenticationService(
            IExternalProviderRepository externalProviderRepository,
            IAuthenticationServiceResources resources,
            IServiceKeyRepository serviceKeyRepository,
            IIdentityRepository identityRepository,
            IPermissionRepository permissionRepository,
            ISessionRepository sessionRepository,
            ITokenBuilder tokenBuilder,
            ISettingsHelper settings,
            ILogRepository logRepository)
        {
            _externalProviderRepository = externalProviderRepository;
            _resources = resources;
            _serviceKeyRepository = serviceKeyRepository;
            _identityRepository = identityRepository;
            _permissionRepository = permissionRepository;
            _sessionRepository = sessionRepository;
            _tokenBuilder = tokenBuilder;
            _settings = settings;
            _logRepository = logRepository;
        }

        /// <summary>
        /// Appends args to url as a query string and keeps any query the url already has.
        /// </summary>
        private static string CreateQueryUrl(string url, Dictionary<string, object> args)
        {
            if (args == null || args.Count == 0)
                return url;

            return url + (url.Contains('?') ? '&' : '?') + string.Join('&', args
                .Where(x => x.Value != null)
                .Select(kvp => kvp.Key + "=" + HttpUtility.UrlEncode(kvp.Value.ToString())));
        }

        /// <summary>
        /// Returns the provider's authorize URL for the caller to redirect to, or an error result.
        /// The ip, returnUrl and request id stored here are what AuthenticateCallbackAsync reads
        /// back later.
        /// </summary>
        public async Task<Result<string>> AuthenticateAsync(string providerKey, string serviceKey, string returnUrl,
            string ip, string callbackUrl)
        {
            Console.WriteLine("[SZDBG] Auth begin...");
            if (string.IsNullOrEmpty(serviceKey))
            {
                Console.WriteLine("[SZDBG] Null or empty service key ... OUT");
                return Result.Error<string>(_resources.InvalidServiceKey());
            }

            // An unknown key is logged with the raw serviceKey text, because no stored key exists
            // to take it from.
            var key = await _serviceKeyRepository.GetServiceKeyByValueAsync(serviceKey);
            if (key == null)
            {
                Console.WriteLine("[SZDBG] Invalid service key ... OUT");
                if(await _settings.GetAs<bool>(SettingsRegistry.UAC_AuditLogging_Login_Enabled))
                    await _logRepository.AddLoginLogAsync(LoginLog.New(null, serviceKey, null, ip, LogLoginStatus.FailureInvalidServiceKey, providerKey));
                return Result.Error<string>(_resources.InvalidServiceKey());
            }

            if (!key.Enabled)
            {
                Console.WriteLine("[SZDBG] Disabled service key ... OUT");
                if(await _settings.GetAs<bool>(SettingsRegistry.UAC_AuditLogging_Login_Enabled))
                    await _logRepository.AddLoginLogAsync(LoginLog.New(null, key.Key, null, ip, LogLoginStatus.FailureServiceKeyDisabled, providerKey));
                return Result.Error<string>(_resources.DisabledServiceKey());
            }

            // Checked only after the service key passes, so an unknown provider is logged against
            // a known key.
            var provider = await _externalProviderRepository.GetExternalProviderByKeyAsync(providerKey);
            if (provider == null)
            {
                Console.WriteLine("[SZDBG] Invalid provider ... OUT");
                if(await _settings.GetAs<bool>(SettingsRegistry.UAC_AuditLogging_Login_Enabled))
                    await _logRepository.AddLoginLogAsync(LoginLog.New(null, key.Key, null, ip, LogLoginStatus.FailureInvalidExternalProvider, providerKey));
                return Result.Error<string>(_resources.ExternalProviderNotFound());
            }

            // A failed fetch is logged with the same status as an unknown provider, so the two
            // look alike in the login log.
            var discovery = await GetDiscoveryDocument(provider.DiscoveryUrl);
            if (discovery.IsError)
            {
                Console.WriteLine("[SZDBG] Failed to fetch discovery document ... OUT");
                Console.WriteLine("[SZDBG] IsError         = " + discovery.IsError);
                Console.WriteLine("[SZDBG] Error           = " + discovery.Error);
                Console.WriteLine("[SZDBG] ErrorType       = " + discovery.ErrorType);
                Console.WriteLine("[SZDBG] HttpStatusCode  = " + discovery.HttpStatusCode);
                Console.WriteLine("[SZDBG] HttpErrorReason = " + discovery.HttpErrorReason);
                Console.WriteLine("[SZDBG] Exception = " + (discovery.Exception != null));

                if (discovery.Exception != null)
                {
                    Console.WriteLine("[SZDBG] " + discovery.Exception.Message);
                    Console.WriteLine(discovery.Exception.StackTrace);
                }

                if(await _settings.GetAs<bool>(SettingsRegistry.UAC_AuditLogging_Login_Enabled))
                    await _logRepository.AddLoginLogAsync(LoginLog.New(null, key.Key, null, ip, LogLoginStatus.FailureInvalidExternalProvider, providerKey));
                return Result.Error<string>(_resources.FailedToFetchDiscoveryDocument());
            }
            Console.WriteLine("[SZDBG] Fetched discovery document...");

            // The request must be saved before the URL is built, because its repository-assigned
            // Id becomes the nonce and state sent to the provider.
            var request = new UacExternalLoginRequest()
            {
                ProviderId = provider.Id,
                ServiceKeyId = key.Id,
                State = ExternalLoginRequestState.Pending,
                CreatedAt = DateTimeOffset.Now,
                RedirectUrl = returnUrl,
                Ip = ip
            };

            request.Id = await _externalProviderRepository.CreateExternalLoginRequestAsync(request);

            // State and nonce both carry request.Id. The callback uses the state to find the
            // request and checks the nonce inside the identity token. The scopes are joined with
            // spaces, so ["openid","email"] becomes "openid email", which UrlEncode sends as
            // "openid+email". redirect_uri is sent again in the token request, so the same
            // callbackUrl has to reach both methods.
            var args = new Dictionary<string, object>()
            {
                { "client_id",     provider.ClientId },
                { "response_type", "code" },
                { "nonce",         request.Id },
                { "scope",         string.Join(' ', provider.ClientScopes) },
                { "response_mode", "query" },
                { "state",         request.Id },
                { "redirect_uri",  callbackUrl }
            };

            Console.WriteLine("[SZDBG] Auth done...");
            return Result.Success<string>(CreateQueryUrl(discovery.AuthorizeEndpoint, args));
        }

        /// <summary>
        /// Finishes the login and returns returnUrl extended with the token and session details.
        /// returnUrlSetter receives the stored return URL once the request is found, so the caller
        /// can redirect even when a later step fails.
        /// </summary>
        public async Task<Result<string>> AuthenticateCallbackAsync(string code, string rawState, string issuer,
            string ip, string callbackUrl, Action<string> returnUrlSetter)
        {
            // A state that is not a Guid cannot name a stored request, so it is rejected before
            // any lookup, and the log entry has no key or provider.
            if (!Guid.TryParse(rawState, out var state))
            {
                if(await _settings.GetAs<bool>(SettingsRegistry.UAC_AuditLogging_Login_Enabled))
                    await _logRepository.AddLoginLogAsync(LoginLog.New(null, null, null, ip, LogLoginStatus.FailureInvalidExternalLoginRequestState, null));
                return Result.Error<string>(_resources.InvalidExternalRequest());
            }

            // The include paths load the related service key, its project and the provider. Later
            // steps read all three: key and project for logs, permissions and the session, and
            // provider settings for client credentials and claim names.
            var loginRequest = await _externalProviderRepository.GetExternalLoginRequestAsync(state, new string[]
            {
                "ServiceKey", 
                "ServiceKey.Project", 
                "Provider"
            });
            
            if (loginRequest == null)
            {
                if(await _settings.GetAs<bool>(SettingsRegistry.UAC_AuditLogging_Login_Enabled))
                    await _logRepository.AddLoginLogAsync(LoginLog.New(null, null, null, ip, LogLoginStatus.FailureInvalidExternalLoginRequestState, null));
                return Result.Error<string>(_resources.InvalidExternalRequest());
            } 
            // This runs before the pending check, so the setter is called even for a request that
            // was already used. It is not called on the two earlier failures.
            returnUrlSetter.Invoke(loginRequest.RedirectUrl);
            
            // Only a pending request is accepted, so a second callback with the same state is
            // rejected here.
            if (loginRequest.State != ExternalLoginRequestState.Pending)
            {
                if(await _settings.GetAs<bool>(SettingsRegistry.UAC_AuditLogging_Login_Enabled))
                    await _logRepository.AddLoginLogAsync(LoginLog.New(loginRequest.ServiceKey.Project?.Name, loginRequest.ServiceKey.Key, null, ip, LogLoginStatus.FailureInvalidExternalLoginRequestState, loginRequest.Provider.Key));
                return Result.Error<string>(_resources.InvalidExternalRequest());
            }

            // The request is marked fulfilled and saved before the code exchange. A later failure
            // still uses it up, and the user has to start again from AuthenticateAsync.
            loginRequest.State = ExternalLoginRequestState.Fulfilled;
            await _externalProviderRepository.UpdateExternalLoginRequestAsync(loginRequest);

            // Unlike the first step, this failure writes no login log.
            var discovery = await GetDiscoveryDocument(loginRequest.Provider.DiscoveryUrl);
            if (discovery.IsError)
                return Result.Error<string>(_resources.FailedToFetchDiscoveryDocument());

            using var clientHandler = new HttpClientHandler();

            using var client = new HttpClient(clientHandler);
            // The code is redeemed with a form-encoded POST that carries the client id and secret
            // stored for the provider.
            using var tokenRequest = new HttpRequestMessage(HttpMethod.Post, discovery.TokenEndpoint);
            var dictionary = new Dictionary<string, string>()
            {
                { "client_id",     loginRequest.Provider.ClientId },
                { "client_secret", loginRequest.Provider.ClientSecret },
                { "code",          code },
                { "grant_type",    "authorization_code" },
                { "redirect_uri",  callbackUrl }
            };
            tokenRequest.Content = new FormUrlEncodedContent(dictionary);

            using var response = await client.SendAsync(tokenRequest);
            // Parses the token endpoint's reply; IsError covers HTTP failures and error responses
            // from the provider.
            var tokens = await ProtocolResponse.FromHttpResponseAsync<TokenResponse>(response, null);
            if (tokens.IsError)
                return Result.Error<string>(_resources.InvalidExternalRequest());

            // The identity token must be signed by one of the provider's keys, issued by it for
            // this client, unexpired, and carry the nonce sent with this request.
            var handler = new JwtSecurityTokenHandler();
            handler.ValidateToken(tokens.IdentityToken, new TokenValidationParameters
            {
                ValidIssuer = discovery.Issuer,
                ValidAudience = loginRequest.Provider.ClientId,
                IssuerSigningKeys = new JsonWebKeySet(discovery.KeySet.RawData).GetSigningKeys()
            }, out var validatedToken);
            // JwtSecurityTokenHandler produces a JwtSecurityToken, so the cast holds after a
            // successful validation.
            var identityToken = (JwtSecurityToken)validatedToken;
            // Both sides come from ToString() of the same Id, so a token from another login
            // attempt fails here.
            if (identityToken.Payload.Nonce != loginRequest.Id.ToString())
                return Result.Error<string>(_resources.InvalidExternalRequest());
            // Together with the provider id, the subject is the stable key that links later logins
            // to the same local identity.
            var sub = identityToken.Subject;
            var externalLogin = await _externalProviderRepository.GetExternalLoginBySubAsync(loginRequest.ProviderId,
                sub);
            UacIdentity identity = null;

            // The identity token's claims are the fallback when the provider has no userinfo
            // endpoint.
            var claims = identityToken.Claims.ToList();

            if (!string.IsNullOrEmpty(discovery.UserInfoEndpoint))
            {
                // Userinfo claims replace the token claims rather than merging with them. The
                // claim type names configured on the provider must therefore match whichever
                // source is used.
                claims = (await client.GetUserInfoAsync(new UserInfoRequest()
                {
                    Address = discovery.UserInfoEndpoint,
                    Token = tokens.AccessToken
                })).Claims.ToList();
            }

            Console.WriteLine("[SZDBG] Claims:");
            foreach (var c in claims)
            {
                Console.WriteLine("[SZDBG] " + c.Type + " = " + c.Value);
            }
            // Every claim of the roles type counts. name stays null when the display name claim is
            // missing, and the subject is then used in its place.
            var roles = claims.Where(c => c.Type == loginRequest.Provider.RolesClaim).ToList();
            var name = claims.FirstOrDefault(c => c.Type == loginRequest.Provider.DisplayNameClaim);

            // No stored login for this provider and subject means a first login, so a new identity
            // is created.
            if (externalLogin == null)
            {
                var email = claims.FirstOrDefault(c => c.Type == loginRequest.Provider.EmailClaim);
                var firstName = claims.FirstOrDefault(c => c.Type == loginRequest.Provider.FirstNameClaim);
                var lastName = claims.FirstOrDefault(c => c.Type == loginRequest.Provider.LastNameClaim);

                // With provider key "corp", the name is "corp.user1" if the display name claim is
                // "user1", otherwise "corp." followed by the subject.
                identity = new UacIdentity()
                {
                    IsDeleted = false,
                    IsSystem = false,
                    IsAnonymous = false,
                    Name = loginRequest.Provider.Key + "." + (name?.Value ?? sub)
                };

                externalLogin = new UacExternalLogin()
                {
                    Identity = identity,
                    Provider = loginRequest.Provider,
                    Sub = sub
                };

                // The login is attached to the new identity, so both are passed to
                // AddIdentityAsync together.
                identity.ExternalLogins = new List<UacExternalLogin>() { externalLogin };


                // A user record is created only when both name claims are present; email is
                // optional and may be null.
                if (firstName != null && lastName != null)
                {
                    identity.UserMappings = new List<UacUserIdentity>()
                {
                    new UacUserIdentity()
                    {
                        Identity = identity,
                        User = new UacUser()
                        {
                            FirstName = firstName.Value,
                            LastName = lastName.Value,
                            DisplayName = name?.Value ?? sub,
                            Email = email?.Value
                        }
                    }
                };
                }

                identity.Id = await _identityRepository.AddIdentityAsync(identity);
            }

            // For a returning user, the identity is loaded through the stored login; a new
            // identity was already set above.
            if (identity == null)
                identity = await _identityRepository.GetIdentityAsync(externalLogin.IdentityId);

            // Role claim values are matched to permission groups by name, and names with no group
            // are skipped.
            var groups = new List<UacPermissionGroup>();
            foreach (var r in roles)
            {
                var g = await _permissionRepository.GetPermissionGroupByNameAsync(r.Value);
                if (g != null)
                    groups.Add(g);
            }

            // The General and External groups are added on every login. Root is added only for a
            // system identity, and identities created above are never system ones.
            var defaultRoles = new List<string>() { DefaultGroupIds.General, DefaultGroupIds.External };

            if (identity.IsSystem)
                defaultRoles.Add(DefaultGroupIds.Root);

            foreach (var roleName in defaultRoles)
            {
                var g = await _permissionRepository.GetPermissionGroupByNameAsync(roleName);
                if (g != null)
                    groups.Add(g);
            }

            // A service key without a project gives a null ProjectId on the permission sets and
            // the session.
            var project = loginRequest.ServiceKey.Project;
            // Replaces the identity's permission sets with one set per collected group, scoped to
            // the request's project.
            await _permissionRepository.UpdatePermissionSetsForAcceptorAsync(identity.Id, UacAcceptorType.Identity,
                groups.Select(g => new UacPermissionSet()
                {
                    DonorId   = g.Id,
                    DonorType = UacDonorType.PermissionGroup,
                    ProjectId = project?.Id
                }).ToList(), project?.Id, true);

            // The session lasts one hour and keeps the ip stored by the first step. The callback's
            // ip goes into the log entry instead.
            var session = new UacSession()
            {
                CreatedAt = DateTimeOffset.Now,
                IdentityId = identity.Id,
                ProjectId = project?.Id,
                Ip = loginRequest.Ip,
                ServiceKeyId = loginRequest.ServiceKey.Id,
                ValidTo = DateTimeOffset.Now.AddHours(1)
            };

            session.Id = await _sessionRepository.AddSessionAsync(session);

            // Runs after AddSessionAsync, because the session needs its Id before its permission
            // set can be built.
            await _permissionRepository.BuildSessionPermissionSet(session, identity.IsSystem);

            if(await _settings.GetAs<bool>(SettingsRegistry.UAC_AuditLogging_Login_Enabled))
                await _logRepository.AddLoginLogAsync(LoginLog.New(
                    loginRequest.ServiceKey.Project?.Name,
                    loginRequest.ServiceKey.Key,
                    name?.Value ?? sub, ip, LogLoginStatus.Success,
                loginRequest.Provider.Key));

            // The issuer is the value passed in by the caller, not the provider's issuer checked
            // earlier.
            var token = await _tokenBuilder.BuildTokenAsync(issuer, name?.Value ?? sub, identity.Id, project?.Id,
                loginRequest.ServiceKeyId, session.Id);

            // A success example is
            // "...?success=True&token=...&username=user1&sessionId=...&sessionValidTo=...".
            // sessionValidTo uses the round-trip "O" format, so it keeps its offset.
            var redirectArgs = new Dictionary<string, object>()
            {
                ["success"]        = true,
                ["token"]          = token,
                ["username"]       = name?.Value ?? sub,
                ["sessionId"]      = session.Id,
                ["sessionValidTo"] = session.ValidTo.ToString("O")
            };

            return Result.Success(CreateQueryUrl(loginRequest.RedirectUrl, redirectArgs));
        }

        /// <summary>
        /// A new cache per call with zero duration means each login step downloads the document
        /// again. The policy accepts discovery URLs over plain HTTP and endpoints whose host
        /// differs from the issuer.
        /// </summary>
        private Task<DiscoveryDocumentResponse> GetDiscoveryDocument(string url)
        {
            var cache = new DiscoveryCache(url, new DiscoveryPolicy()
            {
                ValidateEndpoints = false,
                RequireHttps      = false
            });
            cache.CacheDuration = TimeSpan.Zero;

            return cache.GetAsync();
        }
    }
}
