namespace JALTENIA.AuthGateway.Database.Shared.Enumerations
{
	/// <summary>
	/// Status of the external login request
	/// </summary>
	public enum ExternalLoginRequestState
	{
		/// <summary>
		/// Just empty request created, nothing happened yet
		/// </summary>
		New = 0,
		/// <summary>
		/// Redirect has been done, waiting for external response
		/// </summary>
		Pending = 1,
		/// <summary>
		/// Login was finished, resulting cookie have been instanciated
		/// </summary>
		Fulfilled = 2,
	}
}
