/*
 * Hashes passwords, and checks a given password against a stored hash, reporting failure, success
 * or a needed rehash.
 */
using JALTENIA.AuthGateway.PasswordHashing.Enumerations;

namespace JALTENIA.AuthGateway.PasswordHashing.Services.Interfaces
{
    public interface IPasswordHasher
    {
        string HashPassword(string password);
        PasswordVerificationResult VerifyHashedPassword(string hashedPassword, string providedPassword);
    }
}
