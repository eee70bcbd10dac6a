using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC.External;
using Microsoft.EntityFrameworkCore;

namespace JALTENIA.AuthGateway.Database.Shared.Interfaces
{
	/// <summary>
	/// Abstraction over UacDbContext so consumers can depend on the sets without the concrete
	/// context.
	/// </summary>
	public interface IUacDbContext
	{
		/// <summary>
		/// History of logins to the accounts.
		/// </summary>
		public DbSet<UacLogin> Logins { get; set; }

		/// <summary>
		/// User's identities that can sign in.
		/// </summary>
		public DbSet<UacIdentity> Identities { get; set; }

		/// <summary>
		/// Users.
		/// </summary>
		public DbSet<UacUser> Users { get; set; }

		#region Links

		/// <summary>
		/// Links identity with login record
		/// </summary>
		public DbSet<UacIdentityLogin> IdentityLogins { get; set; }
		
		/// <summary>
		/// Links user with identity
		/// </summary>
		public DbSet<UacUserIdentity> UserIdentities { get; set; }

		#endregion
		
		/// <summary>
		/// Cookie sessions
		/// </summary>
		public DbSet<UacSession> Sessions { get; set; }

		/// <summary>
		/// Service keys
		/// </summary>
		public DbSet<UacServiceKey> ServiceKeys { get; set; }

		#region Permissions

		/// <summary>
		/// System permissions
		/// </summary>
		public DbSet<UacPermission> Permissions { get; set; }

		/// <summary>
		/// Permission groups
		/// </summary>
		public DbSet<UacPermissionGroup> PermissionGroups { get; set; }
		
		/// <summary>
		/// Permission sets assigned to be used for service keys.
		/// </summary>
		public DbSet<UacPermissionSet> PermissionSets { get; set; }

		#endregion
		/// <summary>
		/// Not relevant at all, due to removal of UAC webpage entirely.
		/// </summary>
		public DbSet<UacTempProject> Projects { get; set; }

		/// <summary>
		/// Settings has no summary; it maps UacSetting entities and is configured with no extra
		/// rules in the context.
		/// </summary>
		public DbSet<UacSetting> Settings { get; set; }

		/// <summary>
		/// Not relevant at all, due to removal of UAC webpage entirely.
		/// </summary>
		public DbSet<UacTempProjectConfig> Configs { get; set; }

		

		/// <summary>
		/// Session Permissions (cache)
		/// </summary>
		public DbSet<UacSessionPermission> SessionPermissions { get; set; }

		/// <summary>
		/// Group Permissions (cache)
		/// </summary>
		public DbSet<UacPermissionGroupPermission> GroupPermissions { get; set; }


		#region External 

		/// <summary>
		/// External login providers
		/// </summary>
		public DbSet<UacExternalProvider> ExternalProviders { get; set; }

		/// <summary>
		/// External login request
		/// </summary>
		public DbSet<UacExternalLoginRequest> ExternalLoginRequests { get; set; }

		/// <summary>
		/// External logins
		/// </summary>
		public DbSet<UacExternalLogin> ExternalLogins { get; set; }

        /// <summary>
        /// Config JSON templates
        /// </summary>
        public DbSet<UacConfigJsonTemplate> ConfigJsonTemplates { get; set; }

        /// <summary>
        /// Loki command history
        /// </summary>
        public DbSet<UacLokiCommandHistory> LokiCommandHistory { get; set; }

        #endregion


        #region Internal Methods

        /// <summary>
        /// Clears configuration database
        /// </summary>
        Task ClearDatabase();

		#endregion
	}
}
