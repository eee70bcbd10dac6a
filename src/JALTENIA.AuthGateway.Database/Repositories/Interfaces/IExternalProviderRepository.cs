/*
 * Declares access to external login providers, the login requests created through them, and stored
 * external logins.
 */
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC.External;

namespace JALTENIA.AuthGateway.Database.Repositories.Interfaces
{
    public interface IExternalProviderRepository : IBaseRepository
    {
        Task<List<UacExternalProvider>> GetExternalProvidersAsync();
        Task<UacExternalProvider> GetExternalProviderByKeyAsync(string key);
        Task<UacExternalLoginRequest> GetExternalLoginRequestAsync(Guid id, string[] include = null);
        Task<Guid> CreateExternalLoginRequestAsync(UacExternalLoginRequest request);
        Task<int> UpdateExternalLoginRequestAsync(UacExternalLoginRequest request);
        /// <summary>
        /// Finds a stored login by the subject value within a single provider id.
        /// </summary>
        Task<UacExternalLogin> GetExternalLoginBySubAsync(Guid providerId, string sub);
    }
}
