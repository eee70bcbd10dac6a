using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace JALTENIA.AuthGateway.Database.SqlServer.Migrations.UAC
{
    public partial class DbInit : Migration
    {
        /// <summary>
        /// Reverses the initial schema by dropping every UAC table, so all rows in them are lost.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // SQL Server refuses to drop a table that another table's foreign key still
            // references, so a referencing table must be dropped before the table it points to.
            // Keep that order when adding drops.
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

            migrationBuilder.DropTable(
                name: "UAC_TempProject");
        }
    }
}
