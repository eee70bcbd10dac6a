/*
 * Up builds the login log table with an auto-numbered integer key, and Down removes it again, so
 * rolling this migration back discards all logged entries.
 */
using JALTENIA.AuthGateway.Database.Shared.DbContexts;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace JALTENIA.AuthGateway.Database.SqlServer.Migrations.Log
{
    /// <summary>
    /// Creates the login log table of the log database.
    /// </summary>
    [DbContext(typeof(LogDbContext))]
    [Migration("20220612035027_LogDbInit")]
    public partial class LogDbInit : Migration
    {
        /// <summary>
        /// Id is an identity column starting at 1 and stepping by 1, so the database numbers rows
        /// in insert order. Timestamp and Status are the only other required columns.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Type is stored as nullable text; the log service deletes entries by comparing this
            // column with a login method.
            migrationBuilder.CreateTable(
                name: "UAC_Log_Logins",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Timestamp = table.Column<DateTimeOffset>(nullable: false),
                    ProjectName = table.Column<string>(nullable: true),
                    ServiceKeyName = table.Column<string>(nullable: true),
                    LoginName = table.Column<string>(nullable: true),
                    Ip = table.Column<string>(nullable: true),
                    Status = table.Column<int>(nullable: false),
                    Type = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UAC_Log_Logins", x => x.Id);
                });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table takes its primary key and all stored rows with it.
            migrationBuilder.DropTable(
                name: "UAC_Log_Logins");
        }
    }
}
