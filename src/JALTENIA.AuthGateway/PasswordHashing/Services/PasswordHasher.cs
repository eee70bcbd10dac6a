using JALTENIA.AuthGateway.PasswordHashing.Enumerations;
using JALTENIA.AuthGateway.PasswordHashing.Services.Interfaces;

namespace JALTENIA.AuthGateway.PasswordHashing.Services
{
    /// <summary>
    /// Salted PBKDF2 hashes, made and checked by the framework's password hasher.
    /// </summary>
    public class PasswordHasher : IPasswordHasher
    {
        /// <summary>
        /// One static instance built with the framework's default options. The user argument is
        /// passed as null below.
        /// </summary>
        private static readonly Microsoft.AspNetCore.Identity.PasswordHasher<object> Hasher = new();

        public string HashPassword(string password)
        {
            return Hasher.HashPassword(null!, password);
        }

        public PasswordVerificationResult VerifyHashedPassword(string hashedPassword, string providedPassword)
        {
            // Every other framework value maps to Failed, including Failed itself and any value
            // added later.
            return Hasher.VerifyHashedPassword(null!, hashedPassword, providedPassword) switch
            {
                Microsoft.AspNetCore.Identity.PasswordVerificationResult.Success => PasswordVerificationResult.Success,
                Microsoft.AspNetCore.Identity.PasswordVerificationResult.SuccessRehashNeeded => PasswordVerificationResult.SuccessRehashNeeded,
                _ => PasswordVerificationResult.Failed
            };
        }
    }
}
