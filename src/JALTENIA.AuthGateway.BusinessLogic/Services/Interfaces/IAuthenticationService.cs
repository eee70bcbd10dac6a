/*
 * Declares the login and session contract. Named and anonymous authentication both take an issuer,
 * a request body and the client IP. Verify acts on a claims principal, while renew and remove act
 * on an existing session. Every member except the permission check wraps its value in a Result.
 */
using JALTENIA.AuthGateway.BusinessLogic.Dtos;
using JALTENIA.AuthGateway.BusinessLogic.Dtos.Authentication;
using JALTENIA.AuthGateway.BusinessLogic.Dtos.Public;
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;
using System.Security.Claims;

namespace JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces
{
    public interface IAuthenticationService
    {
        Task<Result<AuthenticateResponseDto>> AuthenticateAsync(string issuer, AuthenticateDto body, string ip);
        Task<Result<AuthenticateResponseDto>> AuthenticateAnonymousAsync(string issuer, AuthenticateDto body, string ip);
        Task<Result<VerifyTokenResponseDto>> VerifyTokenSessionAsync(ClaimsPrincipal user);
        Task<Result<PublicSessionDto>> RenewSessionAsync(UacSession session);
        Task<Result<StatusDto>> RemoveSessionAsync(UacSession session);
        Task<Result<List<PublicProjectDto>>> GetProjectsForLoginPageAsync();
        Task<Result<List<PublicExternalProviderDto>>> GetExternalProvidersForLoginPageAsync();

        /// <summary>
        /// Takes the permission names through params, so callers can pass one name or several
        /// without building an array, and gets back a plain bool rather than a Result.
        /// </summary>
        Task<bool> SessionHasPermissions(Guid sessionId, params string[] permissionNames);
    }
}
