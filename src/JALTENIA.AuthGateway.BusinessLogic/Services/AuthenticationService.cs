/*
 * Implements the gateway's session lifecycle: password and anonymous sign-in, checking a token's
 * session, renewing and removing sessions, listings for the login page, and a session permission
 * check. Both sign-in methods run the same chain of checks: feature setting, service key,
 * username, lockout, project and identity mapping. Each failed check returns an error Result, and
 * every check after the feature setting also writes a login audit entry when the matching audit
 * setting is on. A successful sign-in grants the default permission groups for the key's project,
 * stores a new session, builds its permission set and returns a token with the session id.
 * Verification later reads that id back from the "sid" claim.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using JALTENIA.AuthGateway.BusinessLogic.Dtos;
using JALTENIA.AuthGateway.BusinessLogic.Dtos.Authentication;
using JALTENIA.AuthGateway.BusinessLogic.Dtos.Public;
using JALTENIA.AuthGateway.BusinessLogic.Mappers;
using JALTENIA.AuthGateway.BusinessLogic.Resources.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;
using JALTENIA.AuthGateway.Database.Repositories.Interfaces;
using JALTENIA.AuthGateway.Database.Shared.Entities.Logs;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC.External;
using JALTENIA.AuthGateway.Database.Shared.Enumerations;
using JALTENIA.AuthGateway.PasswordHashing.Enumerations;
using JALTENIA.AuthGateway.PasswordHashing.Services.Interfaces;

namespace JALTENIA.AuthGateway.BusinessLogic.Services;

/// <summary>
/// Holds no state of its own beyond the injected dependencies, so each call works only from
/// repository and settings reads made during that call.
/// </summary>
internal class AuthenticationService : IAuthenticationService
{
    private readonly IIdentityRepository _identityRepository;
    private readonly IServiceKeyRepository _serviceKeyRepository;
    private readonly ISessionRepository _sessionRepository;
    private readonly IPermissionRepository _permissionRepository;
    private readonly IPasswordHasher _passwordHasher;
    private readonly ITokenBuilder _tokenBuilder;
    private readonly ILogRepository _logRepository;
    private readonly IProjectRepository _projectRepository;
    /// <summary>
    /// Settings are read through this helper at each point of use rather than once in the
    /// constructor, so every check sees the value returned at that moment.
    /// </summary>
    private readonly ISettingsHelper _settings;
    private readonly IExternalProviderRepository _externalProviderRepository;

    private readonly IAuthenticationServiceResources _resources;

    /// <summary>
    /// Only stores the dependencies; no argument is checked here.
    /// </summary>
    public AuthenticationService(IIdentityRepository identityRepository, IServiceKeyRepository serviceKeyRepository,
        IPasswordHasher passwordHasher, ITokenBuilder tokenBuilder, IPermissionRepository permissionRepository,
        ISessionRepository sessionRepository, ILogRepository logRepository, IAuthenticationServiceResources resources,
        IProjectRepository projectRepository, ISettingsHelper settings,
        IExternalProviderRepository externalProviderRepository)
    {
        _identityRepository = identityRepository;
        _serviceKeyRepository = serviceKeyRepository;
        _passwordHasher = passwordHasher;
        _tokenBuilder = tokenBuilder;
        _permissionRepository = permissionRepository;
        _sessionRepository = sessionRepository;
        _logRepository = logRepository;
        _resources = resources;
        _projectRepository = projectRepository;
        _settings = settings;
        _externalProviderRepository = externalProviderRepository;
    }


    /// <summary>
    /// Authenticates a non-anonymous user.
    /// </summary>
    public async Task<Result<AuthenticateResponseDto>> AuthenticateAsync(string issuer, AuthenticateDto body, string ip)
    {
        // Check if non-anonymous login is enabled
        if (!await _settings.GetAs<bool>(SettingsRegistry.UAC_Login_Enabled))
        {
            // Returns before the service key is looked up, so a disabled login writes no audit
            // entry at all.
            return Result.Error<AuthenticateResponseDto>(_resources.LoginNotEnabled());
        }

        // Confirm service key
        var serviceKey = await _serviceKeyRepository.GetServiceKeyByValueAsync(body.ServiceKey);
        // No key entity exists on this branch, so the audit entry records the raw key text the
        // caller sent.
        if (serviceKey == null)
        {
            // Service key does not exist
            if (await _settings.GetAs<bool>(SettingsRegistry.UAC_AuditLogging_Login_Enabled))
                await _logRepository.AddLoginLogAsync(
                    LoginLog.New(null, body.ServiceKey, body.Username, ip, LogLoginStatus.FailureInvalidServiceKey, LoginLog.LoginMethods.Jaltenia));

            return Result.Error<AuthenticateResponseDto>(_resources.InvalidServiceKey());
        }

        // An existing but disabled key is reported separately from an unknown one, both in the
        // audit status and in the returned message.
        if (!serviceKey.Enabled)
        {
            // Service key disabled
            if (await _settings.GetAs<bool>(SettingsRegistry.UAC_AuditLogging_Login_Enabled))
                await _logRepository.AddLoginLogAsync(
                    LoginLog.New(null, serviceKey.Key, body.Username, ip, LogLoginStatus.FailureServiceKeyDisabled, LoginLog.LoginMethods.Jaltenia));

            return Result.Error<AuthenticateResponseDto>(_resources.DisabledServiceKey());
        }

        // This check runs only after the key has passed, so a request with a bad key and an empty
        // password is reported as a key failure.
        if (string.IsNullOrEmpty(body.Username) || string.IsNullOrEmpty(body.Password))
        {
            // Username and/or password empty
            if (await _settings.GetAs<bool>(SettingsRegistry.UAC_AuditLogging_Login_Enabled))
                await _logRepository.AddLoginLogAsync(LoginLog.New(null, serviceKey.Key, body.Username, ip,
                    LogLoginStatus.FailureEmptyUserOrPassword, LoginLog.LoginMethods.Jaltenia));

            return Result.Error<AuthenticateResponseDto>(_resources.EmptyUsernameOrPassword());
        }


        // get login credentials
        var logins = await _identityRepository.GetLoginsByUsernameAsync(body.Username);
        // The repository returns every login with this username across all projects; the project
        // filter comes later.
        if (logins.Count == 0)
        {
            // Username does not exist
            if (await _settings.GetAs<bool>(SettingsRegistry.UAC_AuditLogging_Login_Enabled))
                await _logRepository.AddLoginLogAsync(LoginLog.New(null, serviceKey.Key, body.Username, ip,
                    LogLoginStatus.FailureUserNotFound, LoginLog.LoginMethods.Jaltenia));

            // Uses the same message as a wrong password, so callers can't tell an unknown user
            // from a bad password.
            return Result.Error<AuthenticateResponseDto>(_resources.InvalidUsernameOrPassword());
        }

        // see if there are any that are not locked out
        var unlockedLogins = logins.Where(x => x.LockoutEnd == null || x.LockoutEnd < DateTimeOffset.Now);
        // This check runs before the project filter. Example: a user has a locked login in project
        // A and an unlocked one in project B. With a key for A, the result is InvalidProject, not
        // UserLockedOut, because only the B login survives this step.
        if (!unlockedLogins.Any())
        {
            // user locked out
            if (await _settings.GetAs<bool>(SettingsRegistry.UAC_AuditLogging_Login_Enabled))
                await _logRepository.AddLoginLogAsync(LoginLog.New(null, serviceKey.Key, body.Username, ip,
                    LogLoginStatus.FailureLockedOut, LoginLog.LoginMethods.Jaltenia));

            return Result.Error<AuthenticateResponseDto>(_resources.UserLockedOut());
        }

        // Filter by project ID
        unlockedLogins = unlockedLogins.Where(x => x.ProjectId == serviceKey.ProjectId);
        // A null ProjectId on the key matches only logins whose ProjectId is also null.
        if (!unlockedLogins.Any())
        {
            // Project does not exist
            if (await _settings.GetAs<bool>(SettingsRegistry.UAC_AuditLogging_Login_Enabled))
                await _logRepository.AddLoginLogAsync(
                    LoginLog.New(null, serviceKey.Key, body.Username, ip, LogLoginStatus.FailureInvalidProject, LoginLog.LoginMethods.Jaltenia));

            return Result.Error<AuthenticateResponseDto>(_resources.InvalidProject());
        }

        // Filter by identity mappings
        unlockedLogins = unlockedLogins.Where(x =>
            x.IdentityMappings.Count > 0 &&
            x.IdentityMappings.Any(m =>
                // check ValidFrom and ValidTo
                (m.ValidFrom == null || m.ValidFrom <= DateTimeOffset.Now) &&
                (m.ValidTo == null || m.ValidTo >= DateTimeOffset.Now) &&
                // make sure the identity is not deleted nor anonymous
                !m.Identity.IsDeleted &&
                !m.Identity.IsAnonymous));
        if (!unlockedLogins.Any())
        {
            // No identity mappings the are visible
            if (await _settings.GetAs<bool>(SettingsRegistry.UAC_AuditLogging_Login_Enabled))
                await _logRepository.AddLoginLogAsync(
                    LoginLog.New(null, serviceKey.Key, body.Username, ip, LogLoginStatus.FailureIdentityNotFound, LoginLog.LoginMethods.Jaltenia));

            return Result.Error<AuthenticateResponseDto>(_resources.InvalidIdentityMapping());
        }

        // get identity
        var matchingLogins = unlockedLogins.ToList();
        // Several logins sharing the username within one project that all pass the mapping filter
        // can't be told apart, so the attempt fails rather than picking one.
        if (matchingLogins.Count != 1)
        {
            // multiple logins
            if (await _settings.GetAs<bool>(SettingsRegistry.UAC_AuditLogging_Login_Enabled))
                await _logRepository.AddLoginLogAsync(
                    LoginLog.New(null, serviceKey.Key, body.Username, ip, LogLoginStatus.FailureIdentityNotFound, LoginLog.LoginMethods.Jaltenia));

            return Result.Error<AuthenticateResponseDto>(_resources.CannotDeremineIdentity());
        }

        // Exactly one login remains at this point; it supplies the stored hash and the lockout
        // counters.
        var login = matchingLogins[0];

        // now every identity mapping but not deleted nor anonymous
        var identityMappings = login.IdentityMappings.Where(x =>
            (x.ValidFrom == null || x.ValidFrom <= DateTimeOffset.Now) &&
            (x.ValidTo == null || x.ValidTo >= DateTimeOffset.Now) &&
            !x.Identity.IsDeleted &&
            !x.Identity.IsAnonymous).ToList();

        // Fails when the one login has two or more usable mappings, because the session needs a
        // single identity. Unlike the earlier entries, this one logs login.Name instead of the
        // submitted username.
        if (identityMappings.Count != 1)
        {
            // multiple identity mappings
            if (await _settings.GetAs<bool>(SettingsRegistry.UAC_AuditLogging_Login_Enabled))
                await _logRepository.AddLoginLogAsync(
                    LoginLog.New(null, serviceKey.Key, login.Name, ip, LogLoginStatus.FailureIdentityNotFound, LoginLog.LoginMethods.Jaltenia));

            return Result.Error<AuthenticateResponseDto>(_resources.CannotDeremineIdentity());
        }

        // Count is exactly one here, so Single() cannot throw.
        var identityMapping = identityMappings.Single();

        // The result is one of three outcomes: Failed, Success or SuccessRehashNeeded. The last is
        // handled after the failure branch.
        var passwordsMatch = _passwordHasher.VerifyHashedPassword(login.PasswordHash, body.Password);
        if (passwordsMatch == PasswordVerificationResult.Failed)
        {
            // passwords do not match
            // is the account outdated lockedout
            if (login.LockoutEnd != null && login.LockoutEnd < DateTimeOffset.Now)
            {
                login.AccessFailedCount = 0;
                login.LockoutEnd = null;
            }

            // The counter rises only for a wrong password. Every earlier failure, including a
            // locked-out login, returns without touching it.
            login.AccessFailedCount += 1;
            var maxFailed = await _settings.GetAs<long>(SettingsRegistry.UAC_MaxFailedLoginAttempts);
            var lockoutDuration = await _settings.GetAs<long>(SettingsRegistry.UAC_LockoutDuration);

            // Example: maxFailed 5 and count going from 4 to 5 sets LockoutEnd to now plus
            // lockoutDuration hours. A maxFailed of 0 or 1 locks the login on its first failure.
            if (login.AccessFailedCount >= maxFailed)
            {
                // user is getting locked out
                login.LockoutEnd = DateTimeOffset.Now.AddHours(lockoutDuration);
            }

            // The new counter and lockout are saved before the audit entry is written, so they
            // persist even when audit logging is off.
            await _identityRepository.UpdateLoginAsync(login);


            if (await _settings.GetAs<bool>(SettingsRegistry.UAC_AuditLogging_Login_Enabled))
                await _logRepository.AddLoginLogAsync(LoginLog.New(null, serviceKey.Key, login.Name, ip,
                    login.AccessFailedCount >= maxFailed ? LogLoginStatus.FailureInvalidPasswordAccountBlocked : LogLoginStatus.FailureInvalidPassword,
                    LoginLog.LoginMethods.Jaltenia));

            return Result.Error<AuthenticateResponseDto>(_resources.InvalidUsernameOrPassword());
        }

        // The password was correct but its stored hash is due for renewal, so it is hashed again
        // from the submitted plain text and saved.
        if (passwordsMatch == PasswordVerificationResult.SuccessRehashNeeded)
        {
            // rehash the password
            login.PasswordHash = _passwordHasher.HashPassword(body.Password);
            await _identityRepository.UpdateLoginAsync(login);
        }

        // reset lockout
        if (login.LockoutEnd != null || login.AccessFailedCount > 0)
        {
            login.AccessFailedCount = 0;
            login.LockoutEnd = null;
            await _identityRepository.UpdateLoginAsync(login);
        }

        // get identity UUID
        var sessionLifetime = await _settings.GetAs<long>(SettingsRegistry.UAC_SessionLifetime);
        // The identity is loaded so its IsSystem flag can choose the extra Root group and control
        // the session permission build.
        var identity = await _identityRepository.GetIdentityAsync(identityMapping.IdentityId);
        var groups = new List<UacPermissionGroup>();

        // Every password sign-in asks for the General and User groups. System identities also get
        // Root. A group the repository doesn't find is skipped without error.
        var groupIds = new List<string> { DefaultGroupIds.General, DefaultGroupIds.User };
        if (identity.IsSystem) groupIds.Add(DefaultGroupIds.Root);

        foreach (var s in groupIds)
        {
            var group = await _permissionRepository.GetPermissionGroupByNameAsync(s);
            if (group != null) groups.Add(group);
        }

        var projectId = serviceKey.ProjectId;
        // The permission sets for the found groups are written for this identity, scoped to the
        // key's project (which may be null), before the session exists.
        await _permissionRepository.UpdatePermissionSetsForAcceptorAsync(identity.Id,
            UacAcceptorType.Identity, groups.Select(g => new UacPermissionSet
            {
                DonorId = g.Id,
                DonorType = UacDonorType.PermissionGroup,
                ProjectId = projectId
            }).ToList(), projectId, false);

        // create session
        var session = new UacSession
        {
            CreatedAt = DateTimeOffset.Now,
            ValidTo = sessionLifetime == 0 ? DateTimeOffset.MaxValue : DateTimeOffset.Now.AddHours(sessionLifetime),
            ServiceKeyId = serviceKey.Id,
            IdentityId = identityMapping.IdentityId,
            Ip = ip,
            ProjectId = serviceKey.ProjectId
        };
        // The id comes back from the repository. It must be set before building the permission set
        // and the token, both of which use it.
        session.Id = await _sessionRepository.AddSessionAsync(session);

        // Builds the permission set for this session from the identity's permissions, with
        // IsSystem passed through.
        await _permissionRepository.BuildSessionPermissionSet(session, identity.IsSystem);

        // The project is loaded only to put its name in the success audit entry. Failure entries
        // pass null instead.
        var project = serviceKey.ProjectId == null
            ? null
            : await _projectRepository.GetProjectAsync(serviceKey.ProjectId.Value);
        
        // Audit logs
        if (await _settings.GetAs<bool>(SettingsRegistry.UAC_AuditLogging_Login_Enabled))
            await _logRepository.AddLoginLogAsync(LoginLog.New(project?.Name, serviceKey.Key, login.Name, ip,
                passwordsMatch == PasswordVerificationResult.SuccessRehashNeeded
                    ? LogLoginStatus.SuccessRehashedPassword
                    : LogLoginStatus.Success, LoginLog.LoginMethods.Jaltenia));

        
        // prepare response
        var token = await _tokenBuilder.BuildTokenAsync(issuer, body.Username, session.IdentityId, session.ProjectId,
            session.ServiceKeyId, session.Id);
        // The response pairs the token with the public view of the stored session.
        var response = new AuthenticateResponseDto
        {
            Token = token,
            Session = session.ToPublicApiModel<PublicSessionDto>()
        };

        // Only reached after every check has passed and the session has been stored.
        return Result.Success(response);
    }

    /// <summary>
    /// Verifies that a non-anonymous session is still valid.
    /// </summary>
    public async Task<Result<VerifyTokenResponseDto>> VerifyTokenSessionAsync(ClaimsPrincipal? user)
    {
        // A null principal and a principal with no "sid" claim both produce NotSignedIn.
        if (user == null)
        {
            return Result.Error<VerifyTokenResponseDto>(_resources.NotSignedIn());
        }

        // get session id from claim
        var sessionIdClaim = user.Claims.FirstOrDefault(c => c.Type == "sid");
        if (sessionIdClaim == null)
        {
            return Result.Error<VerifyTokenResponseDto>(_resources.NotSignedIn());
        }

        // get session
        var session = await _sessionRepository.GetSessionAsync(new Guid(sessionIdClaim.Value));
        if (session == null)
        {
            // A deleted session and an expired one return the same message.
            return Result.Error<VerifyTokenResponseDto>(_resources.SessionExpired());
        }

        // check session expiration
        if (session.ValidTo < DateTimeOffset.Now)
        {
            return Result.Error<VerifyTokenResponseDto>(_resources.SessionExpired());
        }

        // The result wraps the session entity itself.
        return Result.Success(new VerifyTokenResponseDto(session));
    }

    /// <summary>
    /// Extends a non-anonymous user's session.
    /// </summary>
    public async Task<Result<PublicSessionDto>> RenewSessionAsync(UacSession session)
    {
        if (session.ValidTo <= DateTimeOffset.Now)
        {
            return Result.Error<PublicSessionDto>(_resources.NotSignedIn());
        }

        var sessionLifetime = await _settings.GetAs<long>(SettingsRegistry.UAC_SessionLifetime);
        // The new expiry counts from now, not from the old ValidTo. Example: a lifetime of 8 and a
        // renewal at 10:00 give 18:00, whatever the previous expiry was. A lifetime of 0 makes the
        // session never expire.
        session.ValidTo = sessionLifetime == 0 ? DateTimeOffset.MaxValue : DateTimeOffset.Now.AddHours(sessionLifetime);
        // Changes only ValidTo on the caller's entity and saves it. The permission set is not
        // rebuilt.
        await _sessionRepository.UpdateSessonAsync(session);

        return Result.Success(session.ToPublicApiModel<PublicSessionDto>());
    }

    /// <summary>
    /// Logs out a non-anonymous user.
    /// </summary>
    public async Task<Result<StatusDto>> RemoveSessionAsync(UacSession session)
    {
        // The session is not checked for expiry first. Any exception from the repository
        // propagates instead of becoming an error Result.
        await _sessionRepository.DeleteSessionAsync(session);

        // The only result this method returns is a success with IsSuccess set.
        return Result.Success(new StatusDto
        {
            IsSuccess = true
        });
    }

    /// <summary>
    /// Gets all projects for dinamically populating the 'project' dropdown added for (temporary) projectization 
    /// </summary>
    public async Task<Result<List<PublicProjectDto>>> GetProjectsForLoginPageAsync()
    {
        // Each project the repository returns for these arguments is mapped to its public model.
        // An empty repository result gives a successful empty list.
        return Result.Success((await _projectRepository.GetProjectsAsync(null, null, ["ServiceKeys"]))
            .Select(x => x.ToPublicApiModel<PublicProjectDto>()).ToList());
    }

    /// <summary>
    /// Gets the external provider authentication options for the login page
    /// </summary>
    public async Task<Result<List<PublicExternalProviderDto>>> GetExternalProvidersForLoginPageAsync()
    {
        // Every provider the repository returns is mapped to its public model, with no filtering
        // here.
        return Result.Success((await _externalProviderRepository.GetExternalProvidersAsync())
            .Select(x => x.ToPublicApiModel<PublicExternalProviderDto>()).ToList());
    }


    /// <summary>
    /// Follows the same checks as the password sign-in but asks for no password, never counts
    /// failures, and requires an anonymous identity. It uses its own feature and audit settings and
    /// logs under the anonymous login method.
    /// </summary>
    public async Task<Result<AuthenticateResponseDto>> AuthenticateAnonymousAsync(string issuer,
        AuthenticateDto body,
        string ip)
    {
        // Check if anonymous login is enabled
        if (!await _settings.GetAs<bool>(SettingsRegistry.UAC_AnonymousLogin_Enabled))
        {
            return Result.Error<AuthenticateResponseDto>(_resources.LoginNotEnabled());
        }

        // Confirm service key
        var serviceKey = await _serviceKeyRepository.GetServiceKeyByValueAsync(body.ServiceKey);
        if (serviceKey == null)
        {
            // Service key does not exist
            if (await _settings.GetAs<bool>(SettingsRegistry.UAC_AuditLogging_AnonymousLogin_Enabled))
                await _logRepository.AddLoginLogAsync(
                    LoginLog.New(null, body.ServiceKey, body.Username, ip, LogLoginStatus.FailureInvalidServiceKey,
                        LoginLog.LoginMethods.Anonymous));

            return Result.Error<AuthenticateResponseDto>(_resources.InvalidServiceKey());
        }

        if (!serviceKey.Enabled)
        {
            // Service key disabled
            if (await _settings.GetAs<bool>(SettingsRegistry.UAC_AuditLogging_AnonymousLogin_Enabled))
                await _logRepository.AddLoginLogAsync(
                    LoginLog.New(null, serviceKey.Key, body.Username, ip, LogLoginStatus.FailureServiceKeyDisabled,
                        LoginLog.LoginMethods.Anonymous));

            return Result.Error<AuthenticateResponseDto>(_resources.DisabledServiceKey());
        }

        // Only the username is required. Empty input still records the FailureEmptyUserOrPassword
        // status.
        if (string.IsNullOrEmpty(body.Username))
        {
            // Username empty
            if (await _settings.GetAs<bool>(SettingsRegistry.UAC_AuditLogging_AnonymousLogin_Enabled))
                await _logRepository.AddLoginLogAsync(LoginLog.New(null, serviceKey.Key, body.Username, ip,
                    LogLoginStatus.FailureEmptyUserOrPassword, LoginLog.LoginMethods.Anonymous));

            return Result.Error<AuthenticateResponseDto>(_resources.EmptyUsernameOrPassword());
        }

        // get login credentials
        var logins = await _identityRepository.GetLoginsByUsernameAsync(body.Username);
        if (logins.Count == 0)
        {
            // Username does not exist
            if (await _settings.GetAs<bool>(SettingsRegistry.UAC_AuditLogging_AnonymousLogin_Enabled))
                await _logRepository.AddLoginLogAsync(LoginLog.New(null, serviceKey.Key, body.Username, ip,
                    LogLoginStatus.FailureUserNotFound, LoginLog.LoginMethods.Anonymous));

            // Without a password check, this message and the lockout check below are the only
            // account-level failures this path reports.
            return Result.Error<AuthenticateResponseDto>(_resources.InvalidUsernameOrPassword());
        }

        // see if there are any that are not locked out
        var unlockedLogins = logins.Where(x => x.LockoutEnd == null || x.LockoutEnd < DateTimeOffset.Now);
        if (!unlockedLogins.Any())
        {
            // user locked out
            if (await _settings.GetAs<bool>(SettingsRegistry.UAC_AuditLogging_AnonymousLogin_Enabled))
                await _logRepository.AddLoginLogAsync(LoginLog.New(null, serviceKey.Key, body.Username, ip,
                    LogLoginStatus.FailureLockedOut, LoginLog.LoginMethods.Anonymous));

            return Result.Error<AuthenticateResponseDto>(_resources.UserLockedOut());
        }

        // Filter by project ID
        unlockedLogins = unlockedLogins.Where(x => x.ProjectId == serviceKey.ProjectId);
        if (!unlockedLogins.Any())
        {
            // Project does not exist
            if (await _settings.GetAs<bool>(SettingsRegistry.UAC_AuditLogging_AnonymousLogin_Enabled))
                await _logRepository.AddLoginLogAsync(LoginLog.New(null, serviceKey.Key, body.Username, ip,
                    LogLoginStatus.FailureInvalidProject, LoginLog.LoginMethods.Anonymous));

            return Result.Error<AuthenticateResponseDto>(_resources.InvalidProject());
        }

        // Filter by identity mappings
        unlockedLogins = unlockedLogins.Where(x =>
            x.IdentityMappings.Count > 0 &&
            x.IdentityMappings.Any(m =>
                // Check ValidFrom and ValidTo
                (m.ValidFrom == null || m.ValidFrom <= DateTimeOffset.Now) &&
                (m.ValidTo == null || m.ValidTo >= DateTimeOffset.Now) &&
                // Make sure the identity is not deleted AND anonymous
                !m.Identity.IsDeleted &&
                m.Identity.IsAnonymous));
        if (!unlockedLogins.Any())
        {
            // No identity mappings the are visible
            if (await _settings.GetAs<bool>(SettingsRegistry.UAC_AuditLogging_AnonymousLogin_Enabled))
                await _logRepository.AddLoginLogAsync(LoginLog.New(null, serviceKey.Key, body.Username, ip,
                    LogLoginStatus.FailureIdentityNotFound, LoginLog.LoginMethods.Anonymous));

            return Result.Error<AuthenticateResponseDto>(_resources.InvalidIdentityMapping());
        }

        // get identity
        var matchingLogins = unlockedLogins.ToList();
        // As in the password path, several matching logins in one project can't be told apart and
        // fail the attempt.
        if (matchingLogins.Count != 1)
        {
            // multiple logins
            if (await _settings.GetAs<bool>(SettingsRegistry.UAC_AuditLogging_AnonymousLogin_Enabled))
                await _logRepository.AddLoginLogAsync(LoginLog.New(null, serviceKey.Key, body.Username, ip,
                    LogLoginStatus.FailureIdentityNotFound, LoginLog.LoginMethods.Anonymous));

            return Result.Error<AuthenticateResponseDto>(_resources.CannotDeremineIdentity());
        }

        var login = matchingLogins[0];

        // now every identity mapping that's valid and not deleted
        var identityMappings = login.IdentityMappings.Where(x =>
            (x.ValidFrom == null || x.ValidFrom <= DateTimeOffset.Now) &&
            (x.ValidTo == null || x.ValidTo >= DateTimeOffset.Now) && !x.Identity.IsDeleted).ToList();

        if (identityMappings.Count != 1)
        {
            // multiple identity mappings
            if (await _settings.GetAs<bool>(SettingsRegistry.UAC_AuditLogging_AnonymousLogin_Enabled))
                await _logRepository.AddLoginLogAsync(LoginLog.New(null, serviceKey.Key, login.Name, ip,
                    LogLoginStatus.FailureIdentityNotFound, LoginLog.LoginMethods.Anonymous));

            return Result.Error<AuthenticateResponseDto>(_resources.CannotDeremineIdentity());
        }

        // Count is exactly one here, so Single() cannot throw.
        var identityMapping = identityMappings.Single();

        // Reset lockout
        if (login.LockoutEnd != null)
        {
            login.AccessFailedCount = 0;
            login.LockoutEnd = null;
            await _identityRepository.UpdateLoginAsync(login);
        }

        // Get identity UUID
        var sessionLifetime = await _settings.GetAs<long>(SettingsRegistry.UAC_SessionLifetime);
        var identity = await _identityRepository.GetIdentityAsync(identityMapping.IdentityId);
        var groups = new List<UacPermissionGroup>();

        // Anonymous sign-ins ask for General and Anonymous instead of User. System identities also
        // get Root, and missing groups are skipped.
        var groupKeys = new List<string>
            { DefaultGroupIds.General, DefaultGroupIds.Anonymous };
        if (identity.IsSystem)
        {
            groupKeys.Add(DefaultGroupIds.Root);
        }

        foreach (var s in groupKeys)
        {
            var group = await _permissionRepository.GetPermissionGroupByNameAsync(s);
            if (group != null) groups.Add(group);
        }

        var projectId = serviceKey.ProjectId;
        await _permissionRepository.UpdatePermissionSetsForAcceptorAsync(identity.Id,
            UacAcceptorType.Identity, groups.Select(g => new UacPermissionSet
            {
                DonorId = g.Id,
                DonorType = UacDonorType.PermissionGroup,
                ProjectId = projectId
            }).ToList(), projectId, false);

        // create session
        var session = new UacSession
        {
            CreatedAt = DateTimeOffset.Now,
            ValidTo = sessionLifetime == 0 ? DateTimeOffset.MaxValue : DateTimeOffset.Now.AddHours(sessionLifetime),
            ServiceKeyId = serviceKey.Id,
            IdentityId = identityMapping.IdentityId,
            Ip = ip,
            ProjectId = serviceKey.ProjectId
        };
        // The session must be stored first, because the permission build and the token both need
        // its id.
        session.Id = await _sessionRepository.AddSessionAsync(session);

        await _permissionRepository.BuildSessionPermissionSet(session, identity.IsSystem);

        var project = serviceKey.ProjectId == null
            ? null
            : await _projectRepository.GetProjectAsync(serviceKey.ProjectId.Value);

        // Audit logs
        if (await _settings.GetAs<bool>(SettingsRegistry.UAC_AuditLogging_AnonymousLogin_Enabled))
            await _logRepository.AddLoginLogAsync(LoginLog.New(project?.Name, serviceKey.Key, login.Name, ip,
                LogLoginStatus.Success, LoginLog.LoginMethods.Anonymous));
        
        // prepare response
        var token = await _tokenBuilder.BuildTokenAsync(issuer, body.Username, session.IdentityId, session.ProjectId,
            session.ServiceKeyId, session.Id);
        var response = new AuthenticateResponseDto
        {
            Token = token,
            Session = session.ToPublicApiModel<PublicSessionDto>()
        };

        return Result.Success(response);
    }

    /// <summary>
    /// Returns true when the session holds at least one of the named permissions, not all of them.
    /// Example: a session with {A, B} asked for (C, B) gives true. An empty permissionNames gives
    /// false.
    /// </summary>
    public async Task<bool> SessionHasPermissions(Guid sessionId, params string[] permissionNames)
    {
        var permissions = await _permissionRepository.GetPermissionsForSessionAsync(sessionId);
        // Intersect compares names with the default string equality, so matching is
        // case-sensitive.
        return permissions.Select(p => p.Name).Intersect(permissionNames).Any();
    }
}
