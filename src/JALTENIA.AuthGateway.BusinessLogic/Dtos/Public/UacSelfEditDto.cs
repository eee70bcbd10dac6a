namespace JALTENIA.AuthGateway.BusinessLogic.Dtos.Public
{
    /// <summary>
    /// The profile a signed-in user may read and change: the identity's photo and the user's
    /// personal details.
    /// </summary>
    public class UacSelfEditDto
    {
        public byte[]? Photography { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? DisplayName { get; set; }
        public string? Email { get; set; }
        public string? PhoneNumber { get; set; }
    }
}
