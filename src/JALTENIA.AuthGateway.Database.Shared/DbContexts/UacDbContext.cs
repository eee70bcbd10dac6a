using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC.External;
using JALTENIA.AuthGateway.Database.Shared.Interfaces;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System.Data;

namespace JALTENIA.AuthGateway.Database.Shared.DbContexts
{
	/// <summary>
	/// EF Core context over the configuration database; each DbSet maps one entity set and the same
	/// members are exposed through IUacDbContext.
	/// </summary>
	public class UacDbContext : DbContext, IUacDbContext
	{
		/// <summary>
		/// History of logins to the accounts.
		/// </summary>
		public DbSet<UacLogin> Logins { get; set; } = default!;

		/// <summary>
		/// User's identities that can sign in.
		/// </summary>
		public DbSet<UacIdentity> Identities { get; set; } = default!;

		/// <summary>
		/// Users.
		/// </summary>
		public DbSet<UacUser> Users { get; set; } = default!;

		#region Links

		/// <summary>
		/// Links identity with login record
		/// </summary>
		public DbSet<UacIdentityLogin> IdentityLogins { get; set; } = default!;

		/// <summary>
		/// Links user with identity
		/// </summary>
		public DbSet<UacUserIdentity> UserIdentities { get; set; } = default!;

		#endregion

		/// <summary>
		/// Cookie sessions
		/// </summary>
		public DbSet<UacSession> Sessions { get; set; } = default!;

		/// <summary>
		/// Service keys
		/// </summary>
		public DbSet<UacServiceKey> ServiceKeys { get; set; } = default!;

		#region Permissions

		/// <summary>
		/// System permissions
		/// </summary>
		public DbSet<UacPermission> Permissions { get; set; } = default!;

		/// <summary>
		/// Permission groups
		/// </summary>
		public DbSet<UacPermissionGroup> PermissionGroups { get; set; } = default!;

		/// <summary>
		/// Permission sets assigned to be used for service keys.
		/// </summary>
		public DbSet<UacPermissionSet> PermissionSets { get; set; } = default!;

		#endregion
		/// <summary>
		/// Not relevant at all, due to removal of UAC webpage entirely.
		/// </summary>
		public DbSet<UacTempProject> Projects { get; set; } = default!;

		public DbSet<UacSetting> Settings { get; set; } = default!;

		/// <summary>
		/// Not relevant at all, due to removal of UAC webpage entirely.
		/// </summary>
		public DbSet<UacTempProjectConfig> Configs { get; set; } = default!;



		/// <summary>
		/// Session Permissions (cache)
		/// </summary>
		public DbSet<UacSessionPermission> SessionPermissions { get; set; } = default!;

		/// <summary>
		/// Group Permissions (cache)
		/// </summary>
		public DbSet<UacPermissionGroupPermission> GroupPermissions { get; set; } = default!;

		#region External 

		/// <summary>
		/// External login providers
		/// </summary>
		public DbSet<UacExternalProvider> ExternalProviders { get; set; } = default!;

		/// <summary>
		/// External login request
		/// </summary>
		public DbSet<UacExternalLoginRequest> ExternalLoginRequests { get; set; } = default!;

		/// <summary>
		/// External logins
		/// </summary>
		public DbSet<UacExternalLogin> ExternalLogins { get; set; } = default!;

		/// <summary>
		/// Config JSON templates
		/// </summary>
		public DbSet<UacConfigJsonTemplate> ConfigJsonTemplates { get; set; } = default!;

        /// <summary>
        /// Loki command history
        /// </summary>
        public DbSet<UacLokiCommandHistory> LokiCommandHistory { get; set; } = default!;

        #endregion

        /// <summary>
        /// Options come from the host's DI registration, so the provider and connection string are
        /// chosen outside this class.
        /// </summary>
        public UacDbContext(DbContextOptions<UacDbContext> options) : base(options)
		{
		}

		protected override void OnModelCreating(ModelBuilder builder)
		{
			// Base configuration runs first so the custom rules below can override conventions.
			base.OnModelCreating(builder);
			ConfigureContext(builder);
		}

		/// <summary>
		/// Custom EF Model configuration
		/// </summary>
		private void ConfigureContext(ModelBuilder builder)
		{
			// Value is kept as Newtonsoft JSON text, so it reads back typed: true as bool, 5 as long.
			builder.Entity<UacSetting>(a =>
			{
				a.Property(x => x.Value).HasConversion(
					v => JsonConvert.SerializeObject(v),
					v => JsonConvert.DeserializeObject(v));
			});

			// An empty builder still registers the entity with the model; it holds no extra rules
			// yet.

			builder.Entity<UacExternalProvider>(a =>
			{

			});

			// PermissionGroup links
			builder.Entity<UacPermissionGroupPermission>(entity =>
			{
				// Composite key: a permission can appear in a group only once, and the same
				// permission may appear in many groups.
				entity.HasKey(x => new { x.PermissionId, x.PermissionGroupId });
			});

			// Session permissions
			builder.Entity<UacSessionPermission>(entity =>
			{
				// Composite key: one row per permission per session, so duplicates for a session
				// are rejected.
				entity.HasKey(x => new { x.PermissionId, x.SessionId });
			});

			builder.Entity<UacTempProject>(entity =>
			{
				// Deleting a project also deletes its service keys, logins and permission sets.
				entity.HasMany(x => x.ServiceKeys)
					.WithOne(y => y.Project)
					.OnDelete(DeleteBehavior.Cascade);

				entity.HasMany(x => x.Logins)
					.WithOne(y => y.Project)
					.OnDelete(DeleteBehavior.Cascade);

				entity.HasMany(x => x.PermissionSets)
				   .WithOne(y => y.Project)
				   .OnDelete(DeleteBehavior.Cascade);

				// Not FK, allows to delete parent even if config exists
				entity.HasOne(x => x.Config)
					.WithOne()
					.OnDelete(DeleteBehavior.SetNull);
			});
		}

		#region Internal Methods

		/// <summary>
		/// Clears configuration database
		/// </summary>
		public async Task ClearDatabase()
		{
			// The database name is read from the open connection string, so this drops whatever
			// database the context points at.
			string dbName = this.Database.GetDbConnection().Database;
			// Doubling "]" keeps the name inside the bracketed identifier, e.g. "a]b" becomes
			// "[a]]b]".
			string safeDbName = dbName?.Replace("]", "]]");
			// Switching to master first is required because a database cannot be dropped while it
			// is the current one; SINGLE_USER with ROLLBACK IMMEDIATE disconnects other sessions
			// so the drop is not blocked.
			string query = $@"
USE [master]
ALTER DATABASE [{safeDbName}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE
DROP DATABASE [{safeDbName}]
";


			// A null map makes the reader loop discard rows; the call is used only to execute the
			// statement.
			RawSqlQuery<object>(this, query, null);

			await Task.CompletedTask;
		}


		/// <summary>
		/// Runs raw SQL on the context's connection and maps each row with map; with a null map it
		/// returns an empty list.
		/// </summary>
		public static List<T> RawSqlQuery<T>(DbContext context, string query, Func<System.Data.Common.DbDataReader, T> map)
		{
			using (var command = context.Database.GetDbConnection().CreateCommand())
			{
				command.CommandText = query;
				command.CommandType = CommandType.Text;

				// Opens the connection if closed; it stays open afterwards under the context's own
				// management.
				context.Database.OpenConnection();

				using (var result = command.ExecuteReader())
				{
					var entities = new List<T>();

					while (result.Read())
					{
						if (map != null)
							entities.Add(map(result));
					}

					return entities;
				}
			}
		}


		#endregion
	}
}
