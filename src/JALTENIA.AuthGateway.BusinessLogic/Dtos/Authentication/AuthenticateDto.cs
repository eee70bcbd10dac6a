namespace JALTENIA.AuthGateway.BusinessLogic.Dtos.Authentication
{
    /// <summary>
    /// Sign-in request: the service key of the calling application and the user's credentials.
    /// </summary>
    public class AuthenticateDto
    {
        public string ServiceKey { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
