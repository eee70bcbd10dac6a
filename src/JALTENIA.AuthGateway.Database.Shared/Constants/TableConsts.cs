/*
 * Holds the database table names as string constants, each value being the UAC_ prefix followed by
 * a name. Because they are const, the value is copied into callers when they compile, so a changed
 * value reaches another assembly only once that assembly is rebuilt.
 */
namespace JALTENIA.AuthGateway.Database.Shared.Constants
{
	public static class TableConsts
	{
		public const string UacLogin = "UAC_Login";
		public const string UacIdentity = "UAC_Identity";
		public const string UacUser = "UAC_User";
		public const string UacIdentityLogin = "UAC_IdentityLogin";
		public const string UacUserIdentity = "UAC_UserIdentity";
		public const string UacADTypes = "UAC_ADTypes";
		public const string UacSession = "UAC_Session";


		public const string UacServiceKey = "UAC_ServiceKey";


		public const string UacPermission = "UAC_Permission";

		public const string UacPermissionSet = "UAC_PermissionSet";

		public const string UacPermissionGroup = "UAC_PermissionGroup";

		public const string UacPermissionGroupPermission = "UAC_PermissionGroupPermission";

		public const string UacSessionPermissionSet = "UAC_SessionPermissionSet";


		public const string UacTempProject = "UAC_TempProject";
		public const string UacTempProjectConfig = "UAC_TempProjectConfig";
		public const string UacSettings = "UAC_Settings";


		/// <summary>
		/// This value alone adds an underscore inside the name, so unlike the others it is not
		/// simply the member name after the prefix.
		/// </summary>
		public const string UacLogLogins = "UAC_Log_Logins";


		public const string UacExternalProvider = "UAC_ExternalProvider";

		public const string UacExternalLoginRequest = "UAC_ExternalLoginRequest";

		public const string UacExternalLogin = "UAC_ExternalLogin";

		public const string UacConfigJsonTemplate = "UAC_ConfigJsonTemplate";
		public const string UacLokiCommandHistory = "UAC_LokiCommandHistory";
    }
}
