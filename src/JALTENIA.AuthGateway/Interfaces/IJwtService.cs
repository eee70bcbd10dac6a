using Microsoft.IdentityModel.Tokens;

namespace JALTENIA.AuthGateway.Interfaces
{
    /// <summary>
    /// Holds the key that signs the gateway's tokens and that token validation checks them with.
    /// </summary>
    public interface IJwtService
    {
        Task<SigningCredentials> GetCurrentSigningCredentials();
        /// <summary>
        /// Replaces the key; tokens signed with the old key no longer validate.
        /// </summary>
        Task RegenerateKey();
    }
}
