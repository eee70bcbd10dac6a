/*
 * Migrates and seeds the access-control and log databases when the host starts, and can reset or
 * create a recovery login. ApplyDbMigrationsWithDataSeedAsync opens a DI scope and, when
 * configuration or a program-argument flag asks for it, migrates both contexts and then seeds only
 * the access-control one. Seeding runs in a fixed order (external providers, settings, projects,
 * service keys, permissions, permission groups, service-key grants, users) and saves after each
 * stage, because later stages look up rows written by earlier ones. Each stage first checks for a
 * row with the same key or name, so a rerun updates or skips instead of duplicating.
 */
using JALTENIA.AuthGateway.Database.Configuration;
using JALTENIA.AuthGateway.Database.Configuration.Seed;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC.External;
using JALTENIA.AuthGateway.Database.Shared.Enumerations;
using JALTENIA.AuthGateway.Database.Shared.Interfaces;
using JALTENIA.AuthGateway.PasswordHashing.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace JALTENIA.AuthGateway.Database.Helpers
{
	public static class DbMigrationsHelpers
	{
		/// <summary>
		/// A null configuration object counts as disabled, but a true program-argument flag forces
		/// both migration and seeding whatever the configuration says.
		/// </summary>
		public static async Task ApplyDbMigrationsWithDataSeedAsync<TUacDbContext, TLogDbContext>(IHost host, bool applyDbMigrationWithDataSeedFromProgramArguments, SeedConfiguration seedConfiguration, DatabaseMigrationsConfiguration databaseMigrationsConfiguration)
			where TUacDbContext : DbContext, IUacDbContext where TLogDbContext : DbContext, ILogDbContext
		{
			using IServiceScope serviceScope = host.Services.CreateScope();
			var services = serviceScope.ServiceProvider;

			if ((databaseMigrationsConfiguration is not null && databaseMigrationsConfiguration.ApplyDatabaseMigrations) || applyDbMigrationWithDataSeedFromProgramArguments)
			{
				// Migration runs before seeding so the seed queries below run against the current
				// schema.
				await EnsureDatabaseMigratedAsync<TUacDbContext, TLogDbContext>(services);
			}

			if ((seedConfiguration is not null && seedConfiguration.ApplySeed) || applyDbMigrationWithDataSeedFromProgramArguments)
			{
				await EnsureSeedDataAsync<TUacDbContext, TLogDbContext>(services);
			}
		}

		/// <summary>
		/// Resets the password of the global login (no project) with this name. If there is none,
		/// it creates the login together with a system identity and a user and links them. Example:
		/// username "admin" with no global login gives identity "Recovery_admin" and a user whose
		/// three name fields are all "admin".
		/// </summary>
		public static async Task ApplyPasswordRecoveryAsync<TUacDbContext>(IHost host, string username, string password) where TUacDbContext : DbContext, IUacDbContext
		{
			await using var serviceScope = host.Services.CreateAsyncScope();
			// The context and hasher come from this inner scope and are disposed when the method
			// returns.
			using var scope = serviceScope.ServiceProvider.GetRequiredService<IServiceScopeFactory>().CreateScope();
			var context = scope.ServiceProvider.GetRequiredService<TUacDbContext>();
			var hasher = scope.ServiceProvider.GetRequiredService<IPasswordHasher>();

			// Only a null ProjectId matches, so a login with the same name under a project is
			// neither changed nor stops the global one from being created.
			var login = await context.Logins
				.Where(x => x.Name == username && x.ProjectId == null)
				.FirstOrDefaultAsync();

			if (login == null)
			{
				var newLogin = new UacLogin
				{
					AccessFailedCount = 0,
					LockoutEnd = null,
					Name = username,
					PasswordHash = hasher.HashPassword(password),
					ProjectId = null
				};
				var identity = new UacIdentity()
				{
					Name = "Recovery_" + username,
					IsDeleted = false,
					IsSystem = true,
					IsAnonymous = false,
				};
				var user = new UacUser()
				{
					DisplayName = username,
					FirstName = username,
					LastName = username
				};

				// All five new entities are written by the single SaveChangesAsync below, which EF
				// Core runs as one transaction on relational providers.
				context.Users.Add(user);
				context.Logins.Add(newLogin);
				context.Identities.Add(identity);

				// The Ids are read after the Add calls, so any key value EF assigns when it starts
				// tracking an entity is already set here.
				var uil = new UacIdentityLogin()
				{
					IdentityId = identity.Id,
					LoginId = newLogin.Id,
					ValidFrom = DateTimeOffset.Now,
					ValidTo = null
				};

				var uui = new UacUserIdentity()
				{
					IdentityId = identity.Id,
					UserId = user.Id,
					ValidFrom = DateTimeOffset.Now,
					ValidTo = null
				};

				context.IdentityLogins.Add(uil);
				context.UserIdentities.Add(uui);
				await context.SaveChangesAsync();
			}
			else
			{
				// Only the hash changes; AccessFailedCount and LockoutEnd keep their stored
				// values.
				login.PasswordHash = hasher.HashPassword(password);
				await context.SaveChangesAsync();
			}
		}

		private static async Task EnsureDatabaseMigratedAsync<TUacDbContext, TLogDbContext>(IServiceProvider services)
			where TUacDbContext : DbContext, IUacDbContext where TLogDbContext : DbContext, ILogDbContext
		{
			// Both contexts come from one new scope and are disposed right after their migration.
			// The log database is migrated only once the access-control one has finished, and an
			// exception from the first skips the second.
			using var scope = services.GetRequiredService<IServiceScopeFactory>().CreateScope();
			using (TUacDbContext context = scope.ServiceProvider.GetRequiredService<TUacDbContext>())
			{
				await context.Database.MigrateAsync();
			}

			using (TLogDbContext context = scope.ServiceProvider.GetRequiredService<TLogDbContext>())
			{
				await context.Database.MigrateAsync();
			}
		}

		/// <summary>
		/// Only the access-control context is seeded; TLogDbContext appears in the constraints but
		/// is not resolved here.
		/// </summary>
		private static async Task EnsureSeedDataAsync<TUacDbContext, TLogDbContext>(IServiceProvider serviceProvider)
			where TUacDbContext : DbContext, IUacDbContext where TLogDbContext : DbContext, ILogDbContext
		{

			using IServiceScope scope = serviceProvider.GetRequiredService<IServiceScopeFactory>().CreateScope();
			var context = scope.ServiceProvider.GetRequiredService<TUacDbContext>();
			var data = scope.ServiceProvider.GetRequiredService<SeedData>();
			var hasher = scope.ServiceProvider.GetRequiredService<IPasswordHasher>();

			await EnsureIdentityDataSeededAsync(context, data, hasher);
		}

		private static async Task EnsureIdentityDataSeededAsync<TUacDbContext>(TUacDbContext context, SeedData data, IPasswordHasher hasher)
					where TUacDbContext : DbContext, IUacDbContext
		{
			#region External providers

			// Providers are matched on Key and existing ones are left as they are. This loop has
			// no try block, so an exception here propagates out of the whole seeding call.
			foreach (var provider in data.ExternalProviders)
			{
				if (!await context.ExternalProviders.AnyAsync(x => x.Key == provider.Key))
				{
					context.ExternalProviders.Add(provider);
				}
			}

			await context.SaveChangesAsync();
			#endregion
			#region Settings
			foreach (var setting in data.Settings)
			{
				try
				{
					// An existing setting keeps its value, name and other fields; only
					// AdditionalPermissions is brought in line with the seed.
					var existingSetting = await context.Settings.Where(x => x.Key == setting.Key).FirstOrDefaultAsync();

					if (existingSetting == null)
					{
						context.Settings.Add(new UacSetting()
						{
							Key = setting.Key,
							Value = setting.GetValue(),
							Category = setting.Category,
							ReadOnly = setting.ReadOnly,
							Name = setting.Name,
							Editor = setting.Editor,
							AdditionalPermissions = setting.AdditionalPermissions,
						});
					}
					else
					{
						// The lists count as equal when the counts match and each contains every
						// item of the other. Example: stored [A,B] and seed [B,A] are equal and
						// left alone. A null stored list gives a null count, which differs from
						// any seed count, so the seed list replaces it.
						if (existingSetting.AdditionalPermissions?.Count != setting.AdditionalPermissions.Count || !setting.AdditionalPermissions.All(existingSetting.AdditionalPermissions.Contains) || !existingSetting.AdditionalPermissions.All(setting.AdditionalPermissions.Contains))
						{
							existingSetting.AdditionalPermissions = setting.AdditionalPermissions;
							context.Settings.Update(existingSetting);
						}
					}
				}
				catch
				{
				}
			}

			await context.SaveChangesAsync();
			#endregion

			#region Projects
			foreach (var project in data.Projects)
			{
				try
				{
					// Projects are matched on Name only; an existing project keeps its Domain and
					// Description.
					if (!await context.Projects.AnyAsync(x => x.Name == project.Name))
					{
						var newProject = new UacTempProject
						{
							Domain = project.Domain,
							Name = project.Name,
							Description = project.Description
						};
						context.Projects.Add(newProject);
					}
				}
				catch
				{
				}
			}

			await context.SaveChangesAsync();
			#endregion

			// Holds only the keys created in this run, so the grant step below never changes the
			// permissions of keys that already existed.
			var globalKeys = new List<UacServiceKey>();
			#region Service keys
			foreach (var key in data.ServiceKeys)
			{
				try
				{
					if (!await context.ServiceKeys.AnyAsync(x => x.Key == key.Value))
					{
						var serviceKey = new UacServiceKey
						{
							Key = key.Value,
							Enabled = key.Enabled
						};

						if (!string.IsNullOrEmpty(key.ProjectName))
						{
							// SingleAsync throws when no project or more than one has this name.
							// The catch then drops the key, which has not yet been added to the
							// context or the list.
							serviceKey.ProjectId = (await context.Projects.SingleAsync(x => x.Name == key.ProjectName)).Id;
						}
						serviceKey.Note = key.Alias;

						globalKeys.Add(serviceKey);
						context.ServiceKeys.Add(serviceKey);
					}
				}
				catch
				{
				}
			}

			await context.SaveChangesAsync();
			#endregion
			#region Permissions

			foreach (var permission in data.Permissions)
			{
				try
				{
					// Matching uses the permission's Name against the seed Key. For an existing
					// permission DisplayName and Note are overwritten, and change tracking carries
					// this into the save below without an Update call.
					var existingPermission = await context.Permissions.FirstOrDefaultAsync(x => x.Name == permission.Key);

					if (existingPermission is null)
					{
						context.Permissions.Add(new UacPermission()
						{
							Name = permission.Key,
							DisplayName = permission.Name,
							Note = permission.Description
						});
					}
					else
					{
						existingPermission.DisplayName = permission.Name;
						existingPermission.Note = permission.Description;
					}
				}
				catch
				{

				}
			}

			await context.SaveChangesAsync();
			#endregion
			#region Permission groups

			foreach (var group in data.PermissionGroups)
			{
				try
				{
					UacPermissionGroup pg;
					// Include loads the group's existing join rows so the assignment below
					// replaces them rather than adding beside them.
					var existingPg = await context.PermissionGroups.Where(x => x.Name == group.Name).Include(x => x.Permissions).FirstOrDefaultAsync();

					if (existingPg is null)
					{
						pg = new UacPermissionGroup()
						{
							Name = group.Name,
							DisplayName = group.DisplayName,
							Note = group.Note,
						};
						// The group gets every permission when AssignAllPermissions is set,
						// otherwise those whose Name is in its seed list. The join rows point to
						// pg through the navigation, so pg needs no key yet.
						pg.Permissions = await context.Permissions.Where(p => group.AssignAllPermissions || group.Permissions.Any(x => x == p.Name)).Select(p => new UacPermissionGroupPermission { PermissionGroup = pg, PermissionId = p.Id }).ToListAsync();

						context.PermissionGroups.Add(pg);
					}
					else
					{
						existingPg.Note = group.Note;
						existingPg.DisplayName = group.DisplayName;

						pg = existingPg;
						// The collection is rebuilt from the current selection, so a permission
						// removed from the seed list no longer appears in the group's navigation.
						pg.Permissions = await context.Permissions.Where(p => group.AssignAllPermissions || group.Permissions.Any(x => x == p.Name)).Select(p => new UacPermissionGroupPermission { PermissionGroup = pg, PermissionId = p.Id }).ToListAsync();

						context.PermissionGroups.Update(existingPg);
					}
				}
				catch
				{
				}
			}

			await context.SaveChangesAsync();
			#endregion

			foreach (var key in globalKeys)
			{
				try
				{
					// Permissions and groups are reloaded for each key, and the seed entry is
					// found again by key value. A name in the seed lists that matches no
					// permission or group adds nothing.
					var perms = await context.Permissions.ToListAsync();
					var groups = await context.PermissionGroups.ToListAsync();

					var seedKey = data.ServiceKeys.First(x => x.Value == key.Key);

					foreach (var perm in perms.Where(x => seedKey.Permissions.Contains(x.Name)))
					{
						// Example: a seed key listing permission P1 and group G1 gets two rows,
						// one with a Permission donor and one with a PermissionGroup donor, both
						// naming this key as acceptor.
						context.PermissionSets.Add(new UacPermissionSet
						{
							AcceptorId = key.Id,
							DonorId = perm.Id,
							AcceptorType = UacAcceptorType.ServiceKey,
							DonorType = UacDonorType.Permission,
							ProjectId = null
						});
					}

					foreach (var group in groups.Where(x => seedKey.PermissionGroups.Contains(x.Name)))
					{
						context.PermissionSets.Add(new UacPermissionSet
						{
							AcceptorId = key.Id,
							DonorId = group.Id,
							AcceptorType = UacAcceptorType.ServiceKey,
							DonorType = UacDonorType.PermissionGroup,
							ProjectId = null
						});
					}

					await context.SaveChangesAsync();
				}
				catch
				{
				}
			}

			await context.SaveChangesAsync();

			foreach (var usr in data.Users)
			{
				try
				{
					// A login matches on Username and project: with no ProjectName only logins
					// with a default ProjectId count, otherwise only logins whose project has that
					// name. Example: user "a" with ProjectName "X" is still created when a global
					// "a" exists.
					if (!await context.Logins.AnyAsync(x => x.Name == usr.Username && (string.IsNullOrEmpty(usr.ProjectName) ? x.ProjectId == default : x.Project.Name == usr.ProjectName)))
					{
						// A missing or ambiguous project name makes SingleAsync throw; the catch
						// below then skips this user.
						var project = string.IsNullOrEmpty(usr.ProjectName) ? null : await context.Projects.SingleAsync(x => x.Name == usr.ProjectName);

						var newLogin = new UacLogin
						{
							AccessFailedCount = 0,
							LockoutEnd = null,
							Name = usr.Username,
							PasswordHash = hasher.HashPassword(usr.Password),
							ProjectId = project?.Id
						};
						var identity = new UacIdentity()
						{
							Name = usr.Username,
							IsDeleted = false,
							IsSystem = usr.IsSystem,
							IsAnonymous = usr.IsAnonymous,
						};
						// DisplayName joins the first and last name with one space, so an empty
						// LastName leaves a trailing space.
						var user = new UacUser()
						{
							DisplayName = $"{usr.FirstName} {usr.LastName}",
							FirstName = usr.FirstName,
							LastName = usr.LastName
						};

						context.Users.Add(user);
						context.Logins.Add(newLogin);
						context.Identities.Add(identity);

						var uil = new UacIdentityLogin()
						{
							IdentityId = identity.Id,
							LoginId = newLogin.Id,
							ValidFrom = DateTimeOffset.Now,
							ValidTo = null
						};

						var uui = new UacUserIdentity()
						{

							IdentityId = identity.Id,
							UserId = user.Id,
							ValidFrom = DateTimeOffset.Now,
							ValidTo = null
						};


						context.IdentityLogins.Add(uil);
						context.UserIdentities.Add(uui);
						// The account is saved before the permission step, so a failure while
						// granting permissions leaves the new login, identity and user in place.
						await context.SaveChangesAsync();

						if (usr.GiveAllPermissions)
						{
							var perms = await context.Permissions.ToListAsync();

							// Grants the identity already holds are deleted before one row per
							// permission is added, so it ends with exactly the current
							// permissions. When the user belongs to a project, the grants carry
							// that project's Id.
							context.PermissionSets.RemoveRange(context.PermissionSets.Where(x => x.AcceptorType == UacAcceptorType.Identity && x.AcceptorId == identity.Id));
							await context.SaveChangesAsync();

							foreach (var perm in perms)
							{
								context.PermissionSets.Add(new UacPermissionSet
								{
									AcceptorId = identity.Id,
									DonorId = perm.Id,
									AcceptorType = UacAcceptorType.Identity,
									DonorType = UacDonorType.Permission,
									ProjectId = project?.Id
								});
							}

							await context.SaveChangesAsync();
						}
					}
					else if (await context.Logins.AnyAsync(x => x.Name == usr.Username && (string.IsNullOrEmpty(usr.ProjectName) ? x.ProjectId == default : x.Project.Name == usr.ProjectName)))
					{
						var project = string.IsNullOrEmpty(usr.ProjectName) ? null : await context.Projects.SingleAsync(x => x.Name == usr.ProjectName);

						// Uses the project found just above, or a null ProjectId for a global
						// user, to select the one login to edit.
						var loginToEdit = context.Logins.Where(x => x.Name == usr.Username && x.ProjectId == (project == null ? (Guid?)null : project.Id)).SingleOrDefault();

						if (loginToEdit != null)
						{
							loginToEdit.PasswordHash = hasher.HashPassword(usr.Password);
						}

						await context.SaveChangesAsync();

						if (usr.GiveAllPermissions)
						{
							// The identity is found through the login edited above, and First throws
							// when it has none, which skips the permission grant.
							var identity = context.IdentityLogins.Where(x => x.LoginId == loginToEdit.Id).Select(x => x.Identity).First();
							var perms = await context.Permissions.ToListAsync();

							context.PermissionSets.RemoveRange(context.PermissionSets.Where(x => x.AcceptorType == UacAcceptorType.Identity && x.AcceptorId == identity.Id));
							await context.SaveChangesAsync();

							foreach (var perm in perms)
							{
								context.PermissionSets.Add(new UacPermissionSet
								{
									AcceptorId = identity.Id,
									DonorId = perm.Id,
									AcceptorType = UacAcceptorType.Identity,
									DonorType = UacDonorType.Permission,
									ProjectId = project?.Id
								});
							}

							await context.SaveChangesAsync();
						}
					}
				}
				catch
				{
					// What this user added and failed to save is dropped, so the next users save.
					context.ChangeTracker.Clear();
				}
			}

			// Writes anything the user loop left tracked; when every user already saved or was
			// cleared, there is nothing left to write.
			await context.SaveChangesAsync();
		}
	}
}
