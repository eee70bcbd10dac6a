/*
 * Two int-backed enums; in each, None is zero and so the default value.
 */
namespace JALTENIA.AuthGateway.Database.Shared.Enumerations
{
	public enum UacAcceptorType : int
	{
		None = 0,
		Identity = 1,
		ServiceKey = 2
	}

	public enum UacDonorType : int
	{
		None = 0,
		Permission = 1,
		PermissionGroup = 2
	}
}
