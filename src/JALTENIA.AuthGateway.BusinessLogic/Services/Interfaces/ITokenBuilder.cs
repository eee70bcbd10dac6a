/*
 * Declares building a token string from an issuer, a username, and the identity, optional project,
 * key and session ids.
 */
namespace JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces
{
    public interface ITokenBuilder
    {
        Task<string> BuildTokenAsync(string issuer, string username, Guid identityId, Guid? projectId, Guid keyId, Guid sessionId);
    }
}
