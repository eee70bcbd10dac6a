/*
 * Carries the outcome of an authentication: a token string together with the public session data.
 */
using JALTENIA.AuthGateway.BusinessLogic.Dtos.Public;

namespace JALTENIA.AuthGateway.BusinessLogic.Dtos.Authentication
{
    public class AuthenticateResponseDto
    {
        public string Token { get; set; }
        public PublicSessionDto Session { get; set; }
    }
}
