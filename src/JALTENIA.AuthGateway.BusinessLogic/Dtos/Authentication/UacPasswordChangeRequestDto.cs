/*
 * Holds an old and a new password string for a password-change request.
 */
namespace JALTENIA.AuthGateway.BusinessLogic.Dtos.Authentication
{
    public class UacPasswordChangeRequestDto
    {
        public string OldPassword { get; set; }
        public string NewPassword { get; set; }
    }
}
