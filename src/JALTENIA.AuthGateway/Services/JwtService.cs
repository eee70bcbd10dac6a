using System.Security.Cryptography;
using JALTENIA.AuthGateway.Interfaces;
using Microsoft.IdentityModel.Tokens;

namespace JALTENIA.AuthGateway.Services
{
    /// <summary>
    /// Keeps one RSA key in memory for the life of the process (registered as a singleton).
    /// </summary>
    public class JwtService : IJwtService
    {
        private SigningCredentials _signingCredentials = CreateSigningCredentials();

        private static SigningCredentials CreateSigningCredentials()
        {
            var key = new RsaSecurityKey(RSA.Create(2048)) { KeyId = Guid.NewGuid().ToString() };
            return new SigningCredentials(key, SecurityAlgorithms.RsaSha256);
        }

        public Task<SigningCredentials> GetCurrentSigningCredentials()
        {
            return Task.FromResult(_signingCredentials);
        }

        public Task RegenerateKey()
        {
            _signingCredentials = CreateSigningCredentials();
            return Task.CompletedTask;
        }
    }
}
