namespace JALTENIA.AuthGateway.PasswordHashing.Enumerations
{
    /// <summary>
    /// Outcome of checking a password against a stored hash.
    /// </summary>
    public enum PasswordVerificationResult
    {
        Failed = 0,
        Success = 1,
        /// <summary>
        /// The password is right, but the hash was made with older settings and should be made anew.
        /// </summary>
        SuccessRehashNeeded = 2
    }
}
