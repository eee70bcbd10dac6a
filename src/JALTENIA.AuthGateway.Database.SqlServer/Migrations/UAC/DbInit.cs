/*
 * Builds the UAC schema as an Entity Framework Core migration: Up creates fourteen tables with
 * their foreign keys and indexes, and Down drops those same fourteen tables. Up creates every
 * referenced table before any table that points at it, and Down drops in the reverse dependency
 * order, so no table is created before, or dropped after, a table it references. Almost every key
 * is a Guid. Most foreign keys cascade on delete, so removing one row can remove rows several
 * tables away. Several unique indexes carry filters, so rows with null values in the filtered
 * columns escape the uniqueness check. The bracketed filter text and the identity annotation are
 * SQL Server syntax.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace JALTENIA.AuthGateway.Database.SqlServer.Migrations.UAC
{
    public partial class DbInit : Migration
    {
        /// <summary>
        /// Creates the UAC tables with their keys, unique indexes and foreign keys. Columns carry no
        /// store types, so the provider in use picks them.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Created first because ServiceKey, Session, Login and PermissionSet all hold foreign
            // keys to it. The Id column has no database default, so every insert must supply its
            // own Guid value.
            migrationBuilder.CreateTable(
                name: "UAC_TempProject",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    Domain = table.Column<string>(maxLength: 64, nullable: false),
                    Name = table.Column<string>(maxLength: 64, nullable: false),
                    Description = table.Column<string>(maxLength: 64, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UAC_TempProject", x => x.Id);
                });

            // ProjectId is nullable, so a service key may belong to no project. Uniqueness of Key
            // is enforced by an index created further down, not by the table itself.
            migrationBuilder.CreateTable(
                name: "UAC_ServiceKey",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    Key = table.Column<string>(maxLength: 64, nullable: false),
                    Note = table.Column<string>(maxLength: 64, nullable: true),
                    Enabled = table.Column<bool>(nullable: false),
                    ValidFrom = table.Column<DateTimeOffset>(nullable: true),
                    ValidTo = table.Column<DateTimeOffset>(nullable: true),
                    ProjectId = table.Column<Guid>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UAC_ServiceKey", x => x.Id);
                    // With cascade, deleting a TempProject row deletes its service keys. Those
                    // deletions cascade in turn to the Session rows that use the keys. Keys whose
                    // ProjectId is null are not touched.
                    table.ForeignKey(
                        name: "FK_UAC_ServiceKey_UAC_TempProject_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "UAC_TempProject",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Name has no uniqueness rule here; a unique index created further down makes two
            // identities with the same Name fail on insert. Photography is an unbounded nullable
            // byte column.
            migrationBuilder.CreateTable(
                name: "UAC_Identity",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    Name = table.Column<string>(maxLength: 64, nullable: false),
                    IsSystem = table.Column<bool>(nullable: false),
                    IsAnonymous = table.Column<bool>(nullable: false),
                    IsDeleted = table.Column<bool>(nullable: false),
                    Photography = table.Column<byte[]>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UAC_Identity", x => x.Id);
                });

            // All of its text columns are nullable and have no length limit. The table has no
            // foreign keys and is only referenced from UAC_UserIdentity.
            migrationBuilder.CreateTable(
                name: "UAC_User",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    FirstName = table.Column<string>(nullable: true),
                    LastName = table.Column<string>(nullable: true),
                    DisplayName = table.Column<string>(nullable: true),
                    PhoneNumber = table.Column<string>(nullable: true),
                    Email = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UAC_User", x => x.Id);
                });

            // Created only after Identity, ServiceKey and TempProject exist, because it references
            // all three. IdentityId and ServiceKeyId are required, while ProjectId may be null.
            migrationBuilder.CreateTable(
                name: "UAC_Session",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(nullable: false),
                    ValidTo = table.Column<DateTimeOffset>(nullable: false),
                    IdentityId = table.Column<Guid>(nullable: false),
                    ServiceKeyId = table.Column<Guid>(nullable: false),
                    ProjectId = table.Column<Guid>(nullable: true),
                    Ip = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UAC_Session", x => x.Id);
                    // Deleting an identity deletes its sessions. That deletion cascades further to
                    // the sessions' UAC_SessionPermissionSet rows.
                    table.ForeignKey(
                        name: "FK_UAC_Session_UAC_Identity_IdentityId",
                        column: x => x.IdentityId,
                        principalTable: "UAC_Identity",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_UAC_Session_UAC_ServiceKey_ServiceKeyId",
                        column: x => x.ServiceKeyId,
                        principalTable: "UAC_ServiceKey",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // No onDelete is given, so the builder's default of no action applies. The
                    // database will refuse to delete a TempProject row while any session still
                    // names it in ProjectId.
                    table.ForeignKey(
                        name: "FK_UAC_Session_UAC_TempProject_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "UAC_TempProject",
                        principalColumn: "Id");
                });

            // Name is capped at 32 characters and must be unique across all permissions, through
            // an index created further down.
            migrationBuilder.CreateTable(
                name: "UAC_Permission",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    Name = table.Column<string>(maxLength: 32, nullable: false),
                    Note = table.Column<string>(maxLength: 256, nullable: true),
                    DisplayName = table.Column<string>(maxLength: 64, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UAC_Permission", x => x.Id);
                });

            // Name and DisplayName are capped at 16 characters. Name must be unique across all
            // groups, through an index created further down.
            migrationBuilder.CreateTable(
                name: "UAC_PermissionGroup",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    Name = table.Column<string>(maxLength: 16, nullable: false),
                    Note = table.Column<string>(maxLength: 256, nullable: true),
                    DisplayName = table.Column<string>(maxLength: 16, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UAC_PermissionGroup", x => x.Id);
                });

            // PasswordHash is nullable, so a login row can exist without one. AccessFailedCount is
            // a required integer with no database default, so every insert must supply it.
            // LockoutEnd is nullable.
            migrationBuilder.CreateTable(
                name: "UAC_Login",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    Name = table.Column<string>(maxLength: 64, nullable: false),
                    PasswordHash = table.Column<string>(nullable: true),
                    AccessFailedCount = table.Column<int>(nullable: false),
                    LockoutEnd = table.Column<DateTimeOffset>(nullable: true),
                    ProjectId = table.Column<Guid>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UAC_Login", x => x.Id);
                    // Deleting a project deletes its logins. Each deleted login then cascades to
                    // its UAC_IdentityLogin rows.
                    table.ForeignKey(
                        name: "FK_UAC_Login_UAC_TempProject_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "UAC_TempProject",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Links a user to an identity over an optional validity period. Both sides are
            // required, and deleting either the user or the identity removes the link.
            migrationBuilder.CreateTable(
                name: "UAC_UserIdentity",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    UserId = table.Column<Guid>(nullable: false),
                    IdentityId = table.Column<Guid>(nullable: false),
                    ValidFrom = table.Column<DateTimeOffset>(nullable: true),
                    ValidTo = table.Column<DateTimeOffset>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UAC_UserIdentity", x => x.Id);
                    table.ForeignKey(
                        name: "FK_UAC_UserIdentity_UAC_Identity_IdentityId",
                        column: x => x.IdentityId,
                        principalTable: "UAC_Identity",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_UAC_UserIdentity_UAC_User_UserId",
                        column: x => x.UserId,
                        principalTable: "UAC_User",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The only table whose key is an integer. On SQL Server the identity annotation makes
            // the database number new rows, starting at 1 and adding 1 each time.
            // AdditionalPermissions is declared as a list of strings, so the provider must map
            // that type to a column.
            migrationBuilder.CreateTable(
                name: "UAC_Settings",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Key = table.Column<string>(maxLength: 64, nullable: false),
                    Name = table.Column<string>(maxLength: 256, nullable: false),
                    Category = table.Column<string>(maxLength: 64, nullable: false),
                    ReadOnly = table.Column<bool>(nullable: false),
                    Value = table.Column<string>(nullable: true),
                    Editor = table.Column<string>(nullable: true),
                    AdditionalPermissions = table.Column<List<string>>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UAC_Settings", x => x.Id);
                });

            // Has no surrogate Id; the pair of foreign keys itself forms the row's identity. It is
            // created after both UAC_Permission and UAC_Session, which it references.
            migrationBuilder.CreateTable(
                name: "UAC_SessionPermissionSet",
                columns: table => new
                {
                    PermissionId = table.Column<Guid>(nullable: false),
                    SessionId = table.Column<Guid>(nullable: false)
                },
                constraints: table =>
                {
                    // Because the pair is the primary key, a given permission can be attached to a
                    // given session at most once. A duplicate insert fails.
                    table.PrimaryKey("PK_UAC_SessionPermissionSet", x => new { x.PermissionId, x.SessionId });
                    table.ForeignKey(
                        name: "FK_UAC_SessionPermissionSet_UAC_Permission_PermissionId",
                        column: x => x.PermissionId,
                        principalTable: "UAC_Permission",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_UAC_SessionPermissionSet_UAC_Session_SessionId",
                        column: x => x.SessionId,
                        principalTable: "UAC_Session",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // DonorId and AcceptorId carry no foreign keys, so the database does not check that
            // they point at existing rows. DonorType and AcceptorType are required integers stored
            // next to them.
            migrationBuilder.CreateTable(
                name: "UAC_PermissionSet",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    DonorId = table.Column<Guid>(nullable: false),
                    AcceptorId = table.Column<Guid>(nullable: false),
                    DonorType = table.Column<int>(nullable: false),
                    AcceptorType = table.Column<int>(nullable: false),
                    ProjectId = table.Column<Guid>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UAC_PermissionSet", x => x.Id);
                    table.ForeignKey(
                        name: "FK_UAC_PermissionSet_UAC_TempProject_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "UAC_TempProject",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Join table between permissions and groups. The composite primary key lets each
            // permission appear in a group at most once. Deleting either side removes the link
            // rows.
            migrationBuilder.CreateTable(
                name: "UAC_PermissionGroupPermission",
                columns: table => new
                {
                    PermissionId = table.Column<Guid>(nullable: false),
                    PermissionGroupId = table.Column<Guid>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UAC_PermissionGroupPermission", x => new { x.PermissionId, x.PermissionGroupId });
                    table.ForeignKey(
                        name: "FK_UAC_PermissionGroupPermission_UAC_PermissionGroup_PermissionGroupId",
                        column: x => x.PermissionGroupId,
                        principalTable: "UAC_PermissionGroup",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_UAC_PermissionGroupPermission_UAC_Permission_PermissionId",
                        column: x => x.PermissionId,
                        principalTable: "UAC_Permission",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created last because it references both UAC_Identity and UAC_Login. Like
            // UAC_UserIdentity, it holds an optional ValidFrom and ValidTo period for each link.
            migrationBuilder.CreateTable(
                name: "UAC_IdentityLogin",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    LoginId = table.Column<Guid>(nullable: false),
                    IdentityId = table.Column<Guid>(nullable: false),
                    ValidFrom = table.Column<DateTimeOffset>(nullable: true),
                    ValidTo = table.Column<DateTimeOffset>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UAC_IdentityLogin", x => x.Id);
                    table.ForeignKey(
                        name: "FK_UAC_IdentityLogin_UAC_Identity_IdentityId",
                        column: x => x.IdentityId,
                        principalTable: "UAC_Identity",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_UAC_IdentityLogin_UAC_Login_LoginId",
                        column: x => x.LoginId,
                        principalTable: "UAC_Login",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // A unique index, so inserting a second service key with an existing Key value fails.
            migrationBuilder.CreateIndex(
                name: "IX_UAC_ServiceKey_Key",
                table: "UAC_ServiceKey",
                column: "Key",
                unique: true);

            // Plain index on the foreign key column. It serves lookups by project, including the
            // search for rows the cascade must delete.
            migrationBuilder.CreateIndex(
                name: "IX_UAC_ServiceKey_ProjectId",
                table: "UAC_ServiceKey",
                column: "ProjectId");

            // Enforces one identity per Name across the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_UAC_Identity_Name",
                table: "UAC_Identity",
                column: "Name",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_UAC_Session_IdentityId",
                table: "UAC_Session",
                column: "IdentityId");

            migrationBuilder.CreateIndex(
                name: "IX_UAC_Session_ProjectId",
                table: "UAC_Session",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_UAC_Session_ServiceKeyId",
                table: "UAC_Session",
                column: "ServiceKeyId");

            // Permission names are unique across the whole table, and the same holds for group
            // names in the next index.
            migrationBuilder.CreateIndex(
                name: "IX_UAC_Permission_Name",
                table: "UAC_Permission",
                column: "Name",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_UAC_PermissionGroup_Name",
                table: "UAC_PermissionGroup",
                column: "Name",
                unique: true);

            // The filter leaves out rows whose ProjectId is null. So "admin" may exist once per
            // project, for example in project A and once in project B. Any number of "admin"
            // logins with a null ProjectId pass the check.
            migrationBuilder.CreateIndex(
                name: "IX_UAC_Login_Name_ProjectId",
                table: "UAC_Login",
                columns: new[] { "Name", "ProjectId" },
                unique: true,
                filter: "[ProjectId] IS NOT NULL");

            // Needed in addition to the composite index above, because that one leads with Name
            // and does not serve lookups by ProjectId alone.
            migrationBuilder.CreateIndex(
                name: "IX_UAC_Login_ProjectId",
                table: "UAC_Login",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_UAC_UserIdentity_IdentityId",
                table: "UAC_UserIdentity",
                column: "IdentityId");

            migrationBuilder.CreateIndex(
                name: "IX_UAC_UserIdentity_UserId_IdentityId_ValidFrom_ValidTo",
                table: "UAC_UserIdentity",
                columns: new[] { "UserId", "IdentityId", "ValidFrom", "ValidTo" },
                unique: true,
                filter: "[ValidFrom] IS NOT NULL AND [ValidTo] IS NOT NULL");

            // Each setting Key may appear only once. The integer Id stays the primary key.
            migrationBuilder.CreateIndex(
                name: "IX_UAC_Settings_Key",
                table: "UAC_Settings",
                column: "Key",
                unique: true);

            // The primary key leads with PermissionId, so this separate index serves lookups and
            // cascades by SessionId alone. The same reasoning applies to PermissionGroupId below.
            migrationBuilder.CreateIndex(
                name: "IX_UAC_SessionPermissionSet_SessionId",
                table: "UAC_SessionPermissionSet",
                column: "SessionId");

            // One donor and acceptor pair per project. Rows with a null ProjectId are filtered
            // out, so such pairs may repeat without limit.
            migrationBuilder.CreateIndex(
                name: "IX_UAC_PermissionSet_DonorId_AcceptorId_ProjectId",
                table: "UAC_PermissionSet",
                columns: new[] { "DonorId", "AcceptorId", "ProjectId" },
                unique: true,
                filter: "[ProjectId] IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_UAC_PermissionSet_ProjectId",
                table: "UAC_PermissionSet",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_UAC_PermissionGroupPermission_PermissionGroupId",
                table: "UAC_PermissionGroupPermission",
                column: "PermissionGroupId");

            // The composite index below leads with LoginId, so IdentityId needs this index of its
            // own.
            migrationBuilder.CreateIndex(
                name: "IX_UAC_IdentityLogin_IdentityId",
                table: "UAC_IdentityLogin",
                column: "IdentityId");

            // Same rule as for UAC_UserIdentity: duplicate login, identity and period combinations
            // are rejected only when both ValidFrom and ValidTo are non-null.
            migrationBuilder.CreateIndex(
                name: "IX_UAC_IdentityLogin_LoginId_IdentityId_ValidFrom_ValidTo",
                table: "UAC_IdentityLogin",
                columns: new[] { "LoginId", "IdentityId", "ValidFrom", "ValidTo" },
                unique: true,
                filter: "[ValidFrom] IS NOT NULL AND [ValidTo] IS NOT NULL");
        }

        /// <summary>
        /// Undoes Up by dropping only tables. Each table's indexes and foreign keys go with it, and
        /// all data in the UAC tables is lost.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The drop order is reversed from creation: each table is dropped before any table it
            // references. Otherwise the database would reject the drop while a foreign key still
            // pointed at the table.
            migrationBuilder.DropTable(
                name: "UAC_IdentityLogin");

            migrationBuilder.DropTable(
                name: "UAC_PermissionGroupPermission");

            migrationBuilder.DropTable(
                name: "UAC_PermissionSet");

            migrationBuilder.DropTable(
                name: "UAC_SessionPermissionSet");

            migrationBuilder.DropTable(
                name: "UAC_Settings");

            migrationBuilder.DropTable(
                name: "UAC_UserIdentity");

            migrationBuilder.DropTable(
                name: "UAC_Login");

            migrationBuilder.DropTable(
                name: "UAC_PermissionGroup");

            migrationBuilder.DropTable(
                name: "UAC_Permission");

            migrationBuilder.DropTable(
                name: "UAC_Session");

            migrationBuilder.DropTable(
                name: "UAC_User");

            migrationBuilder.DropTable(
                name: "UAC_Identity");

            migrationBuilder.DropTable(
                name: "UAC_ServiceKey");

            // Dropped last because ServiceKey, Session, Login and PermissionSet all reference it,
            // and they are gone by this point.
            migrationBuilder.DropTable(
                name: "UAC_TempProject");
        }
    }
}
