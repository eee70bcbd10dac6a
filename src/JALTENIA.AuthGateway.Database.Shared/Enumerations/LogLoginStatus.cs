/*
 * Login outcomes: the first three members are successes and every later member is a failure.
 */
namespace JALTENIA.AuthGateway.Database.Shared.Enumerations
{
	public enum LogLoginStatus
	{
		Success = 0,
		/// <summary>
		/// Only Success has an explicit value, so the rest count up from it:
		/// SuccessRehashedPassword is 1 and FailureInvalidExternalLoginRequestState is 14, and
		/// inserting a member shifts every later number.
		/// </summary>
		SuccessRehashedPassword,
		SuccessPasswordChangeMandated,

		#region Failures

		FailureEmptyUserOrPassword,
		FailureInvalidPassword,
		FailureInvalidPasswordAccountBlocked,
		FailureLockedOut,

		FailureInvalidServiceKey,
		FailureEmptyServiceKey,
		FailureServiceKeyDisabled,

		FailureUserNotFound,
		FailureIdentityNotFound,
		FailureInvalidProject,
		FailureInvalidExternalProvider,
		FailureInvalidExternalLoginRequestState,


		#endregion
	}
}
