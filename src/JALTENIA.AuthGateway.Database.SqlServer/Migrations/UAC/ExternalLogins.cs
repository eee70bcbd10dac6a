/*
 * Entity Framework Core migration on the UAC context that extends the schema in Up and reverses it
 * in Down. Up first adds the project config table and lets each project point to at most one
 * config through a nullable, uniquely indexed ConfigId. It then creates the external provider
 * table and the two tables that reference it, then the config template and command history tables,
 * and finally their indexes. Down unwinds the project change only after the new tables are gone.
 */
using JALTENIA.AuthGateway.Database.Shared.DbContexts;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace JALTENIA.AuthGateway.Database.SqlServer.Migrations.UAC
{
    /// <summary>
    /// Adds the tables that came after the initial schema: external providers and their logins,
    /// project configs, config JSON templates and the command history.
    /// </summary>
    [DbContext(typeof(UacDbContext))]
    [Migration("20240101000000_ExternalLogins")]
    public partial class ExternalLogins : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Content is required. The table holds no reference back to a project; the link runs
            // the other way, through UAC_TempProject.ConfigId.
            migrationBuilder.CreateTable(
                name: "UAC_TempProjectConfig",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    Content = table.Column<string>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UAC_TempProjectConfig", x => x.Id);
                });

            // Nullable, so existing project rows stay valid without a config.
            migrationBuilder.AddColumn<Guid>(
                name: "ConfigId",
                table: "UAC_TempProject",
                nullable: true);

            // Deleting a config sets the project's ConfigId back to null instead of deleting the
            // project.
            migrationBuilder.AddForeignKey(
                name: "FK_UAC_TempProject_UAC_TempProjectConfig_ConfigId",
                table: "UAC_TempProject",
                column: "ConfigId",
                principalTable: "UAC_TempProjectConfig",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);

            // The index is unique but filtered to non-null values, so two projects cannot share
            // one config while any number may have none. A plain SQL Server unique index treats
            // NULLs as equal and would allow only one project without a config.
            migrationBuilder.CreateIndex(
                name: "IX_UAC_TempProject_ConfigId",
                table: "UAC_TempProject",
                column: "ConfigId",
                unique: true,
                filter: "[ConfigId] IS NOT NULL");

            // Key is capped at 450 characters so it fits within SQL Server's index key size for
            // the unique index on it. The five claim columns are required, so each provider must
            // name the claims that carry email, names and roles.
            migrationBuilder.CreateTable(
                name: "UAC_ExternalProvider",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    Key = table.Column<string>(maxLength: 450, nullable: false),
                    DisplayName = table.Column<string>(nullable: false),
                    DiscoveryUrl = table.Column<string>(nullable: false),
                    ClientId = table.Column<string>(nullable: false),
                    DisplayIconCss = table.Column<string>(nullable: true),
                    ClientSecret = table.Column<string>(nullable: true),
                    ClientScopes = table.Column<List<string>>(nullable: true),
                    EmailClaim = table.Column<string>(nullable: false),
                    DisplayNameClaim = table.Column<string>(nullable: false),
                    FirstNameClaim = table.Column<string>(nullable: false),
                    LastNameClaim = table.Column<string>(nullable: false),
                    RolesClaim = table.Column<string>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UAC_ExternalProvider", x => x.Id);
                });

            // Each request ties a provider to a service key, and State is stored as an int. Both
            // foreign keys cascade, so deleting a provider or a service key removes its requests.
            migrationBuilder.CreateTable(
                name: "UAC_ExternalLoginRequest",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    ProviderId = table.Column<Guid>(nullable: false),
                    ServiceKeyId = table.Column<Guid>(nullable: false),
                    RedirectUrl = table.Column<string>(nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(nullable: false),
                    State = table.Column<int>(nullable: false),
                    Ip = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UAC_ExternalLoginRequest", x => x.Id);
                    table.ForeignKey(
                        name: "FK_UAC_ExternalLoginRequest_UAC_ExternalProvider_ProviderId",
                        column: x => x.ProviderId,
                        principalTable: "UAC_ExternalProvider",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_UAC_ExternalLoginRequest_UAC_ServiceKey_ServiceKeyId",
                        column: x => x.ServiceKeyId,
                        principalTable: "UAC_ServiceKey",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Links an identity to a provider's subject. Sub is nullable and capped at 450
            // characters so it fits the composite unique index created below.
            migrationBuilder.CreateTable(
                name: "UAC_ExternalLogin",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    ProviderId = table.Column<Guid>(nullable: false),
                    Sub = table.Column<string>(maxLength: 450, nullable: true),
                    IdentityId = table.Column<Guid>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UAC_ExternalLogin", x => x.Id);
                    // Removing a provider removes every external login that points to it.
                    table.ForeignKey(
                        name: "FK_UAC_ExternalLogin_UAC_ExternalProvider_ProviderId",
                        column: x => x.ProviderId,
                        principalTable: "UAC_ExternalProvider",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Removing an identity likewise removes its external logins.
                    table.ForeignKey(
                        name: "FK_UAC_ExternalLogin_UAC_Identity_IdentityId",
                        column: x => x.IdentityId,
                        principalTable: "UAC_Identity",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ProjectId is nullable, so a template may exist without a project. Filename is capped
            // at 450 characters for its unique index with ProjectId.
            migrationBuilder.CreateTable(
                name: "UAC_ConfigJsonTemplate",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    ProjectId = table.Column<Guid>(nullable: true),
                    Filename = table.Column<string>(maxLength: 450, nullable: false),
                    Content = table.Column<string>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UAC_ConfigJsonTemplate", x => x.Id);
                    // No onDelete is given, so the default NoAction applies, and a project that
                    // still has templates cannot be deleted.
                    table.ForeignKey(
                        name: "FK_UAC_ConfigJsonTemplate_UAC_TempProject_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "UAC_TempProject",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateTable(
                name: "UAC_LokiCommandHistory",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    IdentityId = table.Column<Guid>(nullable: false),
                    Command = table.Column<string>(nullable: true),
                    ExecutedAt = table.Column<DateTimeOffset>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UAC_LokiCommandHistory", x => x.Id);
                    // Command history rows are removed along with their identity.
                    table.ForeignKey(
                        name: "FK_UAC_LokiCommandHistory_UAC_Identity_IdentityId",
                        column: x => x.IdentityId,
                        principalTable: "UAC_Identity",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // No two providers may share a Key.
            migrationBuilder.CreateIndex(
                name: "IX_UAC_ExternalProvider_Key",
                table: "UAC_ExternalProvider",
                column: "Key",
                unique: true);

            // Plain indexes on the foreign key columns let lookups and cascading deletes by
            // provider or service key avoid a full table scan.
            migrationBuilder.CreateIndex(
                name: "IX_UAC_ExternalLoginRequest_ProviderId",
                table: "UAC_ExternalLoginRequest",
                column: "ProviderId");

            migrationBuilder.CreateIndex(
                name: "IX_UAC_ExternalLoginRequest_ServiceKeyId",
                table: "UAC_ExternalLoginRequest",
                column: "ServiceKeyId");

            migrationBuilder.CreateIndex(
                name: "IX_UAC_ExternalLogin_IdentityId",
                table: "UAC_ExternalLogin",
                column: "IdentityId");

            // The unique index covers provider, Sub and identity together and is filtered to rows
            // that have a Sub. For example, (P, "abc", I1) and (P, "abc", I2) may both exist, but
            // a second (P, "abc", I1) is refused. Rows without a Sub are not constrained.
            migrationBuilder.CreateIndex(
                name: "IX_UAC_ExternalLogin_ProviderId_Sub_IdentityId",
                table: "UAC_ExternalLogin",
                columns: new[] { "ProviderId", "Sub", "IdentityId" },
                unique: true,
                filter: "[Sub] IS NOT NULL");

            // Filename is unique within a project. Templates without a project fall outside the
            // filter, so several of them may share a file name.
            migrationBuilder.CreateIndex(
                name: "IX_UAC_ConfigJsonTemplate_Filename_ProjectId",
                table: "UAC_ConfigJsonTemplate",
                columns: new[] { "Filename", "ProjectId" },
                unique: true,
                filter: "[ProjectId] IS NOT NULL");

            // A separate index on ProjectId is needed because the unique index leads with Filename
            // and does not serve lookups by project alone.
            migrationBuilder.CreateIndex(
                name: "IX_UAC_ConfigJsonTemplate_ProjectId",
                table: "UAC_ConfigJsonTemplate",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_UAC_LokiCommandHistory_IdentityId",
                table: "UAC_LokiCommandHistory",
                column: "IdentityId");
        }

        /// <summary>
        /// Drops what Up created, referencing tables before the tables they point to.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "UAC_LokiCommandHistory");

            migrationBuilder.DropTable(
                name: "UAC_ConfigJsonTemplate");

            migrationBuilder.DropTable(
                name: "UAC_ExternalLogin");

            migrationBuilder.DropTable(
                name: "UAC_ExternalLoginRequest");

            // UAC_ExternalLogin and UAC_ExternalLoginRequest are dropped first because both
            // reference this table's Id.
            migrationBuilder.DropTable(
                name: "UAC_ExternalProvider");

            // The foreign key and the unique index on ConfigId must go before the column, because
            // SQL Server refuses to drop a column that a constraint or index still uses.
            migrationBuilder.DropForeignKey(
                name: "FK_UAC_TempProject_UAC_TempProjectConfig_ConfigId",
                table: "UAC_TempProject");

            migrationBuilder.DropIndex(
                name: "IX_UAC_TempProject_ConfigId",
                table: "UAC_TempProject");

            migrationBuilder.DropColumn(
                name: "ConfigId",
                table: "UAC_TempProject");

            // This table can be dropped only once no foreign key from UAC_TempProject points to
            // it.
            migrationBuilder.DropTable(
                name: "UAC_TempProjectConfig");
        }
    }
}
